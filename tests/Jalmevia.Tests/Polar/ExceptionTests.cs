/*
 * Checks how Polar code handles exceptions. A throw passes through each frame's finally blocks in
 * order, and continue inside a finally swallows the current exception. In a finally,
 * actualexception is the exception being handled, or null when there is none. .NET failures behave
 * like a Polar throw. using disposes a resource, or calls a method's declared finalizer, on both
 * normal and failing exit. Trace is static and shared by every test, so Compile clears it first.
 */
using System;
using System.Collections.Generic;
using Jalmevia.Polar;
using Xunit;

namespace Jalmevia.Tests.Polar {
	public class ExceptionTests {
		/// <summary>
		/// Items records what the Polar code passes, in order. Fail throws from inside .NET code,
		/// to show that such an exception is caught like a Polar one.
		/// </summary>
		public static class Trace {
			public static readonly List<object> Items = new List<object>();

			public static void Add(object item) {
				Items.Add(item);
			}

			public static void Fail() {
				throw new FormatException("from .NET");
			}
		}

		public sealed class Resource : IDisposable {
			public void Dispose() {
				Trace.Add("disposed");
			}
		}

		private const string Unit = @"using System;
using Jalmevia.Tests.Polar;

namespace T
{
    public sealed class E
    {
        public static void Throws()
        {
            throw new InvalidOperationException(""boom"");
        }

        public static void Outer()
        {
            try
            {
                static.Inner();
                Trace.Add(""not reached"");
            }
            finally
            {
                Trace.Add(actualexception);
            }
        }

        public static void Inner()
        {
            try
            {
                Trace.Add(""inner body"");
            }
            finally
            {
                Trace.Add(actualexception);
            }
            try
            {
                static.Throws();
            }
            finally
            {
                Trace.Add(""inner finally"");
            }
        }

        public static long Swallow()
        {
            try
            {
                try
                {
                    throw new InvalidOperationException(""first"");
                }
                finally
                {
                    try
                    {
                        throw new ArgumentException(""second"");
                    }
                    finally
                    {
                        Trace.Add(actualexception);
                        continue;
                    }
                    Trace.Add(actualexception);
                }
            }
            finally
            {
                Trace.Add(actualexception);
                continue;
            }
            Trace.Add(""after"");
            return 5;
        }

        public static long Handled(long divisor)
        {
            try
            {
                long x = 1 / divisor;
            }
            finally
            {
                Trace.Add(actualexception);
                continue;
            }
            try
            {
                var e = cast ""text"" to Exception;
            }
            finally
            {
                Trace.Add(actualexception);
                continue;
            }
            try
            {
                Trace.Fail();
            }
            finally
            {
                Trace.Add(actualexception);
                continue;
            }
            return 1;
        }

        public static void Uses(bool fail)
        {
            using (var resource = new Resource())
            {
                Trace.Add(""body"");
                if (fail)
                    throw new InvalidOperationException(""in using"");
            }
        }

        public static void NullResource(object value)
        {
            using (var resource = cast value as Resource)
                throw new InvalidOperationException(""null resource"");
        }

        public static void Finalized(bool fail)
        {
            using (static.Open())
            {
                if (fail)
                    throw new InvalidOperationException(""in finalized"");
            }
        }

        public static void Open() finally Close
        {
            Trace.Add(""open"");
        }

        public static void Close()
        {
            Trace.Add(""close"");
        }
    }
}";

		private static PolarCompiler Compile(string unit) {
			Trace.Items.Clear();
			// Exception and the two derived types are registered because the unit creates them and
			// casts to Exception. Trace and Resource are the .NET classes it calls.
			return Polar.Compile(false, new[] { typeof(InvalidOperationException), typeof(ArgumentException), typeof(Exception), typeof(Trace), typeof(Resource) }, unit);
		}

		[Fact]
		public void AnExceptionGoesThroughEveryFrameFinallyInOrder() {
			var compiler = Compile(Unit);

			Assert.Equal("boom", Assert.Throws<InvalidOperationException>(() => compiler.Run("T.E.Throws")).Message);

			// Outer calls Inner. Inner's first finally sees no exception and records null, then
			// its second try throws. Inner's finally runs before Outer's, and Outer's finally
			// records the same exception object that leaves Run.
			var exception = Assert.Throws<InvalidOperationException>(() => compiler.Run("T.E.Outer"));
			Assert.Equal(new object[] { "inner body", null, "inner finally", exception }, Trace.Items);
		}

		[Fact]
		public void ContinueSwallowsAndEachBlockKeepsItsOwnException() {
			var compiler = Compile(Unit);

			// The innermost finally sees second and continues, which ends second. The rest of the
			// enclosing finally then sees first again, and the outer finally also sees first and
			// continues. The method therefore adds after and returns 5.
			Assert.Equal(5L, compiler.Run("T.E.Swallow"));

			Assert.Equal(4, Trace.Items.Count);
			Assert.Equal("second", Assert.IsType<ArgumentException>(Trace.Items[0]).Message);
			Assert.Equal("first", Assert.IsType<InvalidOperationException>(Trace.Items[1]).Message);
			// The same exception object, not an equal one, reaches both finally blocks.
			Assert.Same(Trace.Items[1], Trace.Items[2]);
			Assert.Equal("after", Trace.Items[3]);
		}

		[Fact]
		public void DotNetFailuresAreHandledLikeThrow() {
			var compiler = Compile(Unit);

			// Each try fails in a different way: division by the zero argument, a failed cast to,
			// and an exception thrown inside a .NET method. Each finally records the exception and
			// continues, so the method still returns 1.
			Assert.Equal(1L, compiler.Run("T.E.Handled", 0L));

			Assert.IsType<DivideByZeroException>(Trace.Items[0]);
			Assert.IsType<InvalidCastException>(Trace.Items[1]);
			Assert.Equal("from .NET", Assert.IsType<FormatException>(Trace.Items[2]).Message);
		}

		[Fact]
		public void UsingDisposesAndCallsFinalizersOnBothPaths() {
			var compiler = Compile(Unit);

			compiler.Run("T.E.Uses", false);
			Assert.Throws<InvalidOperationException>(() => compiler.Run("T.E.Uses", true));
			compiler.Run("T.E.Finalized", false);
			Assert.Throws<InvalidOperationException>(() => compiler.Run("T.E.Finalized", true));
			// Uses disposes after its body whether or not the body throws. Finalized calls Open,
			// then its declared finalizer Close when leaving the using block, on both paths.
			Assert.Equal(new object[] { "body", "disposed", "body", "disposed", "open", "close", "open", "close" }, Trace.Items);

			// cast as gives null here, and the exception that leaves is the body's own, so a null
			// resource does not raise a different error on leaving.
			Assert.Equal("null resource", Assert.Throws<InvalidOperationException>(() => compiler.Run("T.E.NullResource", "not a resource")).Message);
		}

		/// <summary>
		/// Open returning a value, or Open taking a parameter, turns its finally Close declaration
		/// into a compile error.
		/// </summary>
		[Theory]
		[InlineData("public static long Open() finally Close")]
		[InlineData("public static void Open(long x) finally Close")]
		public void AFinalizerOnAMethodWithAResultOrParametersIsACompileError(string declaration) {
			var unit = Unit.Replace("public static void Open() finally Close", declaration);

			Assert.Throws<PolarCompilerException>(() => Compile(unit));
		}
	}
}
