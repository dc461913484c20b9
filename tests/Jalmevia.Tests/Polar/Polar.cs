using System;
using Jalmevia.Polar;
using Jalmevia.Threading;

namespace Jalmevia.Tests.Polar {
	/// <summary>
	/// Compiles Polar units (written here with LF, fed with CRLF as the sample is) and runs their methods.
	/// </summary>
	internal static class Polar {
		public static PolarCompiler Compile(bool isDebugable, Type[] dotNetTypes, params string[] units) {
			var compiler = new PolarCompiler(isDebugable);
			foreach (var type in dotNetTypes) compiler.AddDotNetType(type);
			// Units are fed with CRLF line ends, so character indices such as PolarCharacterIndex
			// count two characters per line break.
			foreach (var unit in units) compiler.AddUnit(unit.Replace("\n", "\r\n"));
			compiler.Compile();
			return compiler;
		}

		public static PolarCompiler Compile(params string[] units) {
			return Compile(false, Type.EmptyTypes, units);
		}

		/// <summary>
		/// Runs "Namespace.Class.Method" of the compiled units.
		/// </summary>
		public static object Run(this PolarCompiler compiler, string method, params object[] arguments) {
			// The text before the last dot is the class and the rest is the method, e.g.
			// "C.Use.Fields" gives "C.Use" and "Fields". A name with no dot makes Substring throw.
			var lastDot = method.LastIndexOf('.');
			var polarMethod = compiler.GetClass(method.Substring(0, lastDot)).GetMethod(method.Substring(lastDot + 1));
			// Each run gets a fresh virtual machine.
			return new PolarVirtualMachine().Run(polarMethod, arguments);
		}

		public static int CompileErrorLine(string unit) {
			// The unit is compiled with no .NET types added.
			return Xunit.Assert.Throws<PolarCompilerException>(() => Compile(unit)).LineNumber;
		}
	}
}
