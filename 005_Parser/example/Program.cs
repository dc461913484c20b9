/*
 * Compiles the Polar file, with Host visible so that its code can call Host.Print. It then finds
 * the named static method, runs it on a new virtual machine and prints the result. The exit code
 * is 2 for wrong usage, 1 for a failure that carries a Polar line, and 0 for success; other
 * exceptions are not caught.
 */
using System;
using System.IO;
using Jalmevia.Polar;
using Jalmevia.Threading;

namespace PolarExample
{
    /// <summary>
    /// What the Polar code may call: Host.Print(value).
    /// </summary>
    public static class Host
    {
        public static void Print(object value)
        {
            Console.WriteLine(value);
        }
    }

    /// <summary>
    /// Compiles a .polar file and runs one of its static methods:
    /// dotnet run --project 005_Parser/example -- file.polar Namespace.Class.Method
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: Jalmevia.Polar.Example file.polar Namespace.Class.Method");
                return 2;
            }

            // The catch below needs this debuggable compile: it makes a failing instruction's
            // exception carry "PolarLineNumber" in its Data.
            var compiler = new PolarCompiler(isDebugable: true);
            compiler.AddDotNetType(typeof(Host));
            compiler.AddUnit(File.ReadAllText(args[0]));
            compiler.Compile();

            // "A.B.Main" splits at the last dot into class "A.B" and method "Main".
            var lastDot = args[1].LastIndexOf('.');
            var method = compiler.GetClass(args[1].Substring(0, lastDot)).GetMethod(args[1].Substring(lastDot + 1));
            try
            {
                Console.WriteLine("Result: " + new PolarVirtualMachine().Run(method));
                return 0;
            }
            catch (Exception exception) when (exception.Data.Contains("PolarLineNumber"))
            {
                Console.Error.WriteLine(exception.GetType().FullName + " at Polar line " + exception.Data["PolarLineNumber"] + ": " + exception.Message);
                return 1;
            }
        }
    }
}
