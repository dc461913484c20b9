using System;
using System.Collections.Generic;
using System.Reflection;

namespace Jalmevia.Ranges {
	/// <summary>
	/// A value kept inside the bounds of its type's RangeAttribute.
	/// </summary>
	public interface IRange {
		object Value { get; }
	}

	/// <summary>
	/// The bounds of a Range type, as in [Range(0L, 100L)] class Percent : Range&lt;long&gt;.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RangeAttribute : Attribute {
		public RangeAttribute(object minimumValue, object maximumValue) {
			MinimumValue = minimumValue;
			MaximumValue = maximumValue;
		}

		public object MinimumValue { get; }

		public object MaximumValue { get; }
	}

	public static class Range {
		/// <summary>
		/// The RangeAttribute of the range type, or of its nearest base type that has one.
		/// </summary>
		public static RangeAttribute GetRangeAttribute(Type rangeType) {
			return rangeType.GetCustomAttribute<RangeAttribute>(true);
		}
	}

	/// <summary>
	/// The base of range types: a value outside the type's range is refused.
	/// </summary>
	public abstract class Range<T> : IRange {
		protected Range(T value) {
			var range = Range.GetRangeAttribute(GetType());
			var comparer = Comparer<T>.Default;
			if (comparer.Compare(value, (T)Convert.ChangeType(range.MinimumValue, typeof(T))) < 0 || comparer.Compare(value, (T)Convert.ChangeType(range.MaximumValue, typeof(T))) > 0)
				throw new ArgumentOutOfRangeException("value", value, "The value must be from " + range.MinimumValue + " to " + range.MaximumValue + ".");
			Value = value;
		}

		public T Value { get; }

		object IRange.Value {
			get { return Value; }
		}
	}
}
