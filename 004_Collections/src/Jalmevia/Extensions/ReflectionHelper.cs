using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Jalmevia.Extensions {
	/// <summary>
	/// Gets members of T from lambdas, so that they are found by the compiler and not by name.
	/// </summary>
	public static class ReflectionHelper<T> {
		/// <summary>
		/// Gets the method called by the lambda, as in GetMethod(obj => obj.Dispose()).
		/// </summary>
		public static MethodInfo GetMethod(Expression<Action<T>> expression) {
			return ((MethodCallExpression)expression.Body).Method;
		}
	}

	public static class MethodBaseExtensions {
		/// <summary>
		/// Gets the types of the method's parameters, in order.
		/// </summary>
		public static Type[] GetParameterTypes(this MethodBase method) {
			return method.GetParameters().Select(parameter => parameter.ParameterType).ToArray();
		}
	}
}
