/*
 * Checks that a debuggable compile attaches the Polar line and character position of a failing
 * statement to the .NET exception's Data, that a plain compile attaches neither, and that both
 * compiles otherwise give the same results.
 */
using System;
using Xunit;

namespace Jalmevia.Tests.Polar {
	public class DebuggableTests {
		private const string Unit = @"namespace T { public sealed class P {
    public static long Divide(long divisor) {
        return 10 / divisor; }
    public static long Handled(long divisor) {
        try { return static.Divide(divisor); } finally { continue; }
        return -1; } } }";

		[Fact]
		public void ADebuggableCompileTellsThePolarLineOfAFailure() {
			var debuggable = Polar.Compile(true, Type.EmptyTypes, Unit);
			var plain = Polar.Compile(Unit);

			var exception = Assert.Throws<DivideByZeroException>(() => debuggable.Run("T.P.Divide", 0L));
			Assert.Equal(3, exception.Data["PolarLineNumber"]);
			// The index counts the carriage returns that Polar.Compile inserts before each line
			// feed, so it is taken from the CRLF form of the text.
			Assert.Equal(Unit.Replace("\n", "\r\n").IndexOf('/'), exception.Data["PolarCharacterIndex"]);
			Assert.False(Assert.Throws<DivideByZeroException>(() => plain.Run("T.P.Divide", 0L)).Data.Contains("PolarLineNumber"));

			foreach (var compiler in new[] { debuggable, plain }) {
				Assert.Equal(5L, compiler.Run("T.P.Divide", 2L));
				// Handled's finally uses continue to swallow the division error, so execution
				// reaches return -1.
				Assert.Equal(-1L, compiler.Run("T.P.Handled", 0L));
			}
		}
	}
}
