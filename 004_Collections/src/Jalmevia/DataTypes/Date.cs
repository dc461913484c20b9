/*
 * Date wraps a DateTime holding only the calendar day, while Time wraps a TimeSpan cut to whole
 * seconds that it reads and writes as invariant hh:mm:ss text.
 */
using System;
using System.Globalization;

namespace Jalmevia.DataTypes {
	/// <summary>
	/// A day, with no time.
	/// </summary>
	public struct Date {
		private readonly DateTime fValue;

		public Date(int year, int month, int day) {
			// An impossible day, such as month 13, makes the DateTime constructor throw
			// ArgumentOutOfRangeException.
			fValue = new DateTime(year, month, day);
		}

		public static Date Today {
			get {
				var today = DateTime.Today;
				return new Date(today.Year, today.Month, today.Day);
			}
		}

		public int Year {
			get { return fValue.Year; }
		}

		public int Month {
			get { return fValue.Month; }
		}

		public int Day {
			get { return fValue.Day; }
		}
	}

	/// <summary>
	/// A time of day, in whole seconds. Its text form is HH:mm:ss.
	/// </summary>
	public struct Time {
		private readonly TimeSpan fValue;

		private Time(TimeSpan value) {
			// Flooring the total seconds drops any fraction, so 12:34:56.789 is stored as
			// 12:34:56.
			fValue = TimeSpan.FromSeconds(Math.Floor(value.TotalSeconds));
		}

		public static Time Now {
			get { return new Time(DateTime.Now.TimeOfDay); }
		}

		public static Time Parse(string text) {
			// Text that does not match the pattern exactly makes ParseExact throw FormatException.
			return new Time(TimeSpan.ParseExact(text, @"hh\:mm\:ss", CultureInfo.InvariantCulture));
		}

		public override string ToString() {
			return fValue.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
		}
	}
}
