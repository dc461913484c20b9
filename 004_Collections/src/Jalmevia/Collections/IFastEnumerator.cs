/*
 * Disposable enumerators that yield items one by one through GetNext.
 */
using System;

namespace Jalmevia {
	public interface IFastEnumerator : IDisposable {
		object GetNext();
	}

	public interface IFastEnumerator<T> : IFastEnumerator, IDisposable where T : class {
		/// <summary>
		/// A typed GetNext that hides the object-returning one.
		/// </summary>
		new T GetNext();
	}
}
