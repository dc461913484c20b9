/*
 * Runs Polar code against a .NET class registered with the compiler. It covers static properties
 * and methods reached by type name and by namespace, constructors, instance fields, properties and
 * methods, and the two cast forms. The theory swaps one statement of the unit for a form the
 * compiler refuses and checks each refusal's message. Box.Count is static .NET state, so Statics
 * sets it before reading it.
 */
using System;
using Jalmevia.Polar;
using Xunit;

namespace Jalmevia.Tests.Polar {
	public class DotNetTests {
		/// <summary>
		/// Box is nested, but its Namespace is still Jalmevia.Tests.Polar, which is the name the
		/// unit's using directive and its namespace-qualified calls give.
		/// </summary>
		public sealed class Box {
			public long number;

			public Box() {
			}

			public Box(string name) {
				Name = name;
			}

			public Box(string name, Box inner) {
				Name = name;
				Inner = inner;
			}

			public string Name { get; set; }

			public Box Inner { get; set; }

			public static long Count { get; set; }

			public static void Reset() {
				Count = 0;
			}

			public static void Bump(long by) {
				Count += by;
			}

			public static long Twice(long value) {
				return value * 2;
			}

			public static string Hello() {
				return "hello";
			}

			public static void Over(long value) {
			}

			public static void Over(string value) {
			}

			public void Grow(long by) {
				number += by;
			}

			public long Total(long extra) {
				return number + extra;
			}
		}

		private const string Unit = @"using Jalmevia.Tests.Polar;

namespace T
{
    public sealed class D
    {
        public static long Statics()
        {
            Box.Count = 5;
            Box.Bump(3);
            namespace.Jalmevia.Tests.Polar:Box.Bump(2);
            long twice = Box.Twice(Box.Count);
            string hello = Box.Hello();
            if (hello == ""hello"")
                twice += namespace.Jalmevia.Tests.Polar:Box.Count;
            return twice;
        }

        public static string Instances()
        {
            var inner = new Box(""inner"");
            var box = new Box(""outer"", inner);
            Box empty = new Box();
            box.number = 4;
            box.Grow(3);
            long total = box.Total(10);
            empty.Name = box.Inner.Name;
            if (total == 17 && box.Name == ""outer"")
                return empty.Name;
            return ""wrong"";
        }

        public static object CastAs(object value)
        {
            return cast value as Box;
        }

        public static object CastTo(object value)
        {
            return cast value to Box;
        }
    }
}";

		/// <summary>
		/// Only the types passed here are visible to the Polar code, and this unit needs Box alone.
		/// </summary>
		private static PolarCompiler Compile(string unit) {
			return Polar.Compile(false, new[] { typeof(Box) }, unit);
		}

		[Fact]
		public void StaticMembersWorkByTypeNameAndByNamespace() {
			// Trace: Count is set to 5 and bumped by 3 and 2 to 10, and Twice gives 20. Since
			// Hello returns "hello", another 10 is added, for 30.
			Assert.Equal(30L, Compile(Unit).Run("T.D.Statics"));
			Assert.Equal(10L, Box.Count);
		}

		[Fact]
		public void NewPicksTheConstructorAndInstanceMembersWork() {
			// The three new calls each pass a different number of arguments. number becomes 4 + 3
			// = 7 and Total(10) is 17, so Instances returns the inner box's name, copied onto the
			// empty box.
			Assert.Equal("inner", Compile(Unit).Run("T.D.Instances"));
		}

		[Fact]
		public void CastAsGivesNullAndCastToFailsOnAnotherType() {
			var compiler = Compile(Unit);
			var box = new Box();

			Assert.Same(box, compiler.Run("T.D.CastAs", box));
			// cast as yields null for a value of another type, while cast to throws
			// InvalidCastException instead.
			Assert.Null(compiler.Run("T.D.CastAs", "text"));
			Assert.Same(box, compiler.Run("T.D.CastTo", box));
			Assert.Throws<InvalidCastException>(() => compiler.Run("T.D.CastTo", "text"));
		}

		[Theory]
		[InlineData("Box.Over(1);", "Overload resolution is not supported yet.")]
		[InlineData("long reset = Box.Reset();", "does not return any value: Reset")]
		[InlineData("Box.Bump(1, 2);", "Wrong number of arguments!")]
		public void RefusedFormsKeepTheirOwnMessages(string statement, string message) {
			var unit = Unit.Replace("Box.Bump(3);", statement);

			Assert.Contains(message, Assert.Throws<PolarCompilerException>(() => Compile(unit)).Message);
		}
	}
}
