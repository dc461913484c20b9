using Jalmevia.Polar;
using Jalmevia.Threading;
using Xunit;

namespace Jalmevia.Tests.Polar {
	public class StatementTests {
		private const string Unit = @"namespace T
{
    public sealed class P
    {
        public static long Arithmetic()
        {
            long a = 0x10;
            long b = 0b101;
            var c = -3;
            long r = a + b * 2 - c;
            r *= 2;
            r /= 4;
            r %= 5;
            r <<= 3;
            r >>= 1;
            r |= 3;
            r &= 0x1E;
            r ^= 1;
            r += (a / b) + (a - b) * 2;
            r -= b ^ 1 | a & 7;
            r++;
            r--;
            r--;
            return r;
        }

        public static long Loops()
        {
            long count = 0;
            for (var i = 0; i < 10; i++)
            {
                var j = 0;
                while (true)
                {
                    j++;
                    if (j > 3)
                        break;
                    if (i == 5)
                        break(2);
                    if (j == 2)
                        continue;
                    count += 10;
                }
            }
            return count;
        }

        public static string Conditions(long x)
        {
            bool small = true;
            if (x > 9)
                small = false;
            if (x >= 3 && !small == false)
                return ""between"";
            else if (x <= -1 || x == 1)
                return ""negative or one"";
            var ch = 'z';
            object text = ""z"";
            if (x != 2 && ch == 'z' && text == ""z"")
                return null;
            return ""other"";
        }

        public static long SelfAssign()
        {
            long x = 3;
            x = 10 - x;
            long n = 5;
            n = 1 + n;
            return x + n * 10;
        }

        public static long Terms(long a)
        {
            return a * 4 + 2 - a * 2;
        }

        public static long Calls()
        {
            return static.Sum(1) + static.Sum(1, 2, 3) + P.Sum(100, 10);
        }

        public static long Sum(required long a, long b = 20, long c)
        {
            return a + b + c;
        }
    }
}";

		[Fact]
		public void AUnitComputesTheRightValues() {
			var compiler = Polar.Compile(Unit);

			// With a = 16, b = 5 and c = -3, r starts at 16 + 10 + 3 = 29. The compound steps give
			// 58, 14, 4, 32, 16, 19, 18 and 19. Adding 3 + 22 gives 44, and subtracting 4 (b ^ 1
			// is 4, a & 7 is 0) gives 40. The three increments end at 39.
			Assert.Equal(39L, compiler.Run("T.P.Arithmetic"));
			// For each i, the inner loop adds 10 at j = 1 and j = 3, skips j = 2 with continue,
			// and leaves at j = 4, so 20 per i. At i = 5, break(2) leaves both loops, so only i =
			// 0 to 4 count: 100.
			Assert.Equal(100L, compiler.Run("T.P.Loops"));
			// !small == false holds just when small is true, so 3 to 9 give between. -4 and 1
			// match the else branch. 0 passes all three later tests and gives null, while 2 fails
			// x != 2.
			Assert.Equal("between", compiler.Run("T.P.Conditions", 5L));
			Assert.Equal("negative or one", compiler.Run("T.P.Conditions", -4L));
			Assert.Equal("negative or one", compiler.Run("T.P.Conditions", 1L));
			Assert.Null(compiler.Run("T.P.Conditions", 0L));
			Assert.Equal("other", compiler.Run("T.P.Conditions", 2L));
			// x = 10 - x reads the old 3 to give 7, and n = 1 + n gives 6, so 7 + 60.
			Assert.Equal(7L + 60L, compiler.Run("T.P.SelfAssign"));
			// With a = 3, multiplication binds first: 12 + 2 - 6 = 8.
			Assert.Equal(8L, compiler.Run("T.P.Terms", 3L));
			// Sum(1) takes b from its default 20 and c as 0, giving 21. Sum(1, 2, 3) is 6, and
			// P.Sum(100, 10) is 110.
			Assert.Equal(21L + 6L + 110L, compiler.Run("T.P.Calls"));
			// Run passes no arguments and a is declared required, so this fails when run, not at
			// compile time.
			Assert.Throws<PolarVirtualMachineException>(() => compiler.Run("T.P.Sum"));
		}

		[Fact]
		public void ALineFeedUnitReadsCommentsFractionsAndBackslashes() {
			var compiler = new PolarCompiler(false);
			// AddUnit is called directly here, so the text keeps bare line feeds instead of the
			// CRLF that Polar.Compile produces.
			compiler.AddUnit("namespace T\n{\n    public sealed class P\n    {\n        // a comment\n" +
				"        public static object Fraction() { return 0.25; }\n" +
				"        public static object Backslash() { return \"a\\\\b\"; }\n    }\n}");
			compiler.Compile();

			Assert.Equal(0.25, compiler.Run("T.P.Fraction"));
			// The Polar literal holds a doubled backslash, which reads as a single one.
			Assert.Equal("a\\b", compiler.Run("T.P.Backslash"));
		}

		[Theory]
		[InlineData("long a = 1 long b = 2;")]
		[InlineData("long a = 1; b = a;")]
		[InlineData("long a = 1; a = \"x\";")]
		[InlineData("var s = \"never closed;\n")]
		[InlineData("var o = new Unknown();")]
		[InlineData("} public static Unknown N() {")]
		public void AMistakeGivesACompilerExceptionWithItsLine(string mistake) {
			var unit = "namespace T\n{\n    public sealed class P\n    {\n        public static void M()\n        {\n" +
				"            " + mistake + "\n        }\n    }\n}";

			Assert.Equal(7, Polar.CompileErrorLine(unit));
		}
	}
}
