/*
 * Empty generic class that accepts only disposable reference types as its type argument.
 */
using System;

namespace WeakListSample {
    class Teste<T> where T : class, IDisposable {
    }
}
