using System;
using System.Text.RegularExpressions;

namespace Jalmevia.DataTypes {
	/// <summary>
	/// An e-mail address; a malformed one is refused with a FormatException.
	/// </summary>
	public sealed class EmailString {
		private static readonly Regex fFormat = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
		private readonly string fValue;

		public EmailString(string value) {
			if (value == null || !fFormat.IsMatch(value)) throw new FormatException("This is not a valid e-mail address: " + value);
			fValue = value;
		}

		public static EmailString Parse(string text) {
			return new EmailString(text);
		}

		public override string ToString() {
			return fValue;
		}
	}

	/// <summary>
	/// A password, edited by the PasswordControl.
	/// </summary>
	public sealed class PasswordString {
		private readonly string fValue;

		public PasswordString(string value) {
			fValue = value;
		}

		public override string ToString() {
			return fValue;
		}
	}
}
