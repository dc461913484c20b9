/*
 * Checks that a WeakList keeps an item still referenced elsewhere and drops items that were
 * collected.
 */
using System;
using System.Runtime.CompilerServices;
using Jalmevia.Caching;
using Xunit;

namespace Jalmevia.Tests {
	public class WeakListTests {
		[Fact]
		public void ToListKeepsHeldItemsAndDropsCollectedOnes() {
			var list = new WeakList<object>();
			var held = new object();
			list.Add(held);
			// The unheld items are made in a method that is never inlined, so no local in this
			// frame keeps them reachable.
			AddUnheldItems(list, 100);

			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();

			Assert.Same(held, Assert.Single(list.ToList()));
			// KeepAlive keeps held reachable until after the assertion, so it cannot be collected
			// first.
			GC.KeepAlive(held);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void AddUnheldItems(WeakList<object> list, int count) {
			for (int i = 0; i < count; i++) list.Add(new object());
		}
	}
}
