/*
 * Compiles two Polar units together, one declaring A.B.Counter and one in namespace C that uses
 * it. The first test checks that fields, properties and methods of one class can be reached from
 * the other by instance, by class name, by namespace-qualified name and through static. The second
 * test edits the user unit and expects each bad edit to fail at compile time, several of them at a
 * known line.
 */
using Jalmevia.Polar;
using Xunit;

namespace Jalmevia.Tests.Polar {
	public class ClassTests {
		/// <summary>
		/// Counter keeps a per-instance count and a static total shared by every instance. Add
		/// changes both, and Increment, Plus and Doubled reach other members through this.
		/// </summary>
		private const string CounterUnit = @"namespace A.B
{
    public sealed class Counter
    {
        private long count;
        internal static long total;

        public long Count { get { return this.count; } set { this.count = value; } }

        public static long Total { get { return static.total; } set { static.total = value; } }

        public static long Fixed { get { return 7; } }

        public void Add(long amount)
        {
            this.count = this.count + amount;
            static.total = static.total + amount;
        }

        public void Increment()
        {
            this.Add(1);
        }

        public static long Twice(long x)
        {
            return x + x;
        }

        public long Plus(long amount)
        {
            return amount + this.count;
        }

        public long Doubled()
        {
            long t = this.Plus(0);
            return t + t;
        }
    }
}";

		private const string UseUnit = @"using A.B;

namespace C
{
    public sealed class Use
    {
        public static long Fields()
        {
            var c = new Counter();
            long start = c.count;
            c.Increment();
            c.count = c.count + 5;
            c.Add(2);
            Counter.total = Counter.total + 10;
            namespace.A.B:Counter.total = namespace.A.B:Counter.total + 100;
            return start + c.count * 1000 + Counter.total;
        }

        public static long Properties()
        {
            var c = new Counter();
            c.Count = 3;
            long x = c.Count;
            Counter.Total = 40;
            return Counter.Total + Counter.Fixed + x * 100;
        }

        public static long Methods()
        {
            Counter.Twice(1);
            static.Nothing();
            var c = new Counter();
            c.count = 20;
            long p = c.Plus(1);
            return Counter.Twice(4) + static.Three() + p + c.Doubled();
        }

        private static void Nothing()
        {
        }

        private static long Three()
        {
            return 3;
        }

        public static long Operand()
        {
            var c = new Counter();
            c.count = 3;
            return 10 - c.count + 5;
        }
    }
}";

		[Fact]
		public void ClassesFromTwoUnitsWorkTogether() {
			var compiler = Polar.Compile(UseUnit, CounterUnit);

			// Trace: start is 0. Increment makes count 1 and total 1, +5 gives count 6, and Add(2)
			// gives count 8 and total 3. Then +10 and +100 bring total to 113, so the result is 0
			// + 8*1000 + 113 = 8113.
			Assert.Equal(8000L + 3 + 10 + 100, compiler.Run("C.Use.Fields"));
			Assert.Equal(40L + 7 + 300, compiler.Run("C.Use.Properties"));
			// Twice(4) is 8 and Three is 3, which together make the 11. Plus(1) on count 20 is 21,
			// and Doubled is Plus(0) added to itself, 40.
			Assert.Equal(11L + 21 + 40, compiler.Run("C.Use.Methods"));
			// 10 - 3 + 5 must group from the left as (10 - 3) + 5 = 12. Grouping the right side
			// first would give 2.
			Assert.Equal(12L, compiler.Run("C.Use.Operand"));
		}

		[Fact]
		public void WrongClassUsesAreCompileErrors() {
			var readOnly = UseUnit.Replace("Counter.Total = 40;", "Counter.Fixed = 40;");
			Assert.Equal(24, Assert.Throws<PolarCompilerException>(() => Polar.Compile(readOnly, CounterUnit)).LineNumber);

			// Adding the same unit twice declares Counter twice, which is refused.
			Assert.Throws<PolarCompilerException>(() => Polar.Compile(UseUnit, CounterUnit, CounterUnit));
			Assert.Equal(1, Assert.Throws<PolarCompilerException>(() => Polar.Compile(UseUnit.Replace("using A.B;", "using A.X;"), CounterUnit)).LineNumber);
			Assert.Throws<PolarCompilerException>(() => Polar.Compile(UseUnit.Replace("c.Add(2);", "c.Remove(2);"), CounterUnit));
			Assert.Equal(13, Assert.Throws<PolarCompilerException>(() => Polar.Compile(UseUnit.Replace("c.Add(2);", "long v = c.Add(2);"), CounterUnit)).LineNumber);
		}
	}
}
