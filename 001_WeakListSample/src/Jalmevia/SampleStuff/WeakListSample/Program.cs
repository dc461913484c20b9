/*
 * Adds a million freshly built strings to a WeakList, then prints the count from ToList and waits
 * for Enter.
 */
using System;
using Jalmevia.Caching;

namespace WeakListSample {
    class Program {
        static void Main(string[] args) {
			Console.WriteLine("This sample is almost useless.");
			Console.WriteLine("It only adds 1.000.000 items to a weak-list and, at the end, shows how many still exist.");
			var list = new WeakList<string>();
			for(int i=0; i<1000000; ++i) list.Add(i.ToString());
			// The count is taken once, after all the additions have finished.
			var values = list.ToList();
			Console.WriteLine("The final number of items is: "+values.Count);
			Console.ReadLine();
        }
    }
}
