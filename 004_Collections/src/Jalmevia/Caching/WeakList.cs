using System;
using System.Collections.Generic;

namespace Jalmevia.Caching {
	/// <summary>
	/// A list that holds its items weakly: the garbage collector may take any item that nothing else holds.
	/// </summary>
	public sealed class WeakList<T> where T : class {
		private readonly List<WeakReference<T>> fItems = new List<WeakReference<T>>();

		public void Add(T item) {
			fItems.Add(new WeakReference<T>(item));
		}

		/// <summary>
		/// Returns the items that are still alive.
		/// </summary>
		public List<T> ToList() {
			var result = new List<T>();
			foreach (var reference in fItems) {
				T item;
				if (reference.TryGetTarget(out item)) result.Add(item);
			}
			return result;
		}
	}
}
