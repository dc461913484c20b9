/*
 * Checks the small value types and reflection helpers: parsing an e-mail address, a Range subclass
 * bounded by its attribute, display names taken from JalmeviaDisplayName or else the member name,
 * enum wrappers, and type converters and Time values that go to text and are parsed back. Each
 * test builds its own values and shares no state.
 */
using System;
using Jalmevia.DataTypes;
using Jalmevia.Extensions;
using Jalmevia.Extensions.DisplayNameExtensions;
using Jalmevia.Ranges;
using Xunit;
using Range = Jalmevia.Ranges.Range;

namespace Jalmevia.Tests {
	public class DataTypesTests {
		public enum Answer {
			[JalmeviaDisplayName("Yes, of course")]
			Yes,
			No
		}

		public sealed class Record {
			[JalmeviaDisplayName("The name")]
			public string Name { get; set; }

			public long Age { get; set; }
		}

		/// <summary>
		/// Score's bounds come from this attribute, not from its constructor. The test below
		/// expects 10 to be accepted and 11 to throw, so the maximum is inclusive.
		/// </summary>
		[Range(1L, 10L)]
		public sealed class Score : Range<long> {
			public Score(long value) : base(value) {
			}
		}

		[Fact]
		public void AnEmailAddressIsCheckedWhenMadeFromText() {
			Assert.Equal("someone@example.com", EmailString.Parse("someone@example.com").ToString());
			Assert.Throws<FormatException>(() => EmailString.Parse("someone at example.com"));
		}

		[Fact]
		public void ARangeRefusesAValueOutsideItsAttribute() {
			Assert.Equal(10L, ((IRange)new Score(10)).Value);
			Assert.Throws<ArgumentOutOfRangeException>(() => new Score(11));

			var attribute = Range.GetRangeAttribute(typeof(Score));
			Assert.Equal(1L, attribute.MinimumValue);
			Assert.Equal(10L, attribute.MaximumValue);
		}

		[Fact]
		public void TheDisplayNameComesFromTheAttributeElseTheName() {
			Assert.Equal("The name", typeof(Record).GetProperty("Name").GetDisplayName());
			// Age has no attribute, so the property's own name is returned.
			Assert.Equal("Age", typeof(Record).GetProperty("Age").GetDisplayName());
			// The enum wrapper's ToString follows the same rule: Yes carries the attribute, and No
			// falls back to its name.
			Assert.Equal("Yes, of course", new EnumWrapper(Answer.Yes).ToString());
			Assert.Equal("No", new EnumWrapper(Answer.No).ToString());
		}

		[Fact]
		public void EnumWrappersOfTheSameValueAreEqual() {
			Assert.Equal(new EnumWrapper(Answer.No), new EnumWrapper(Answer.No));
			Assert.NotEqual(new EnumWrapper(Answer.No), new EnumWrapper(Answer.Yes));
		}

		[Fact]
		public void TypesAndPropertiesGoToTextAndBack() {
			var typeText = new TypeWrapperTypeConverter().ConvertToInvariantString(new TypeWrapper(typeof(Record)));
			Assert.Equal(typeof(Record), ((TypeWrapper)new TypeWrapperTypeConverter().ConvertFromInvariantString(typeText)).Value);
			// The static ConvertFrom does not throw for an unknown type name. It gives a wrapper
			// whose Value is null.
			Assert.Null(TypeWrapperTypeConverter.ConvertFrom("No.Such.Type").Value);

			var property = typeof(Record).GetProperty("Age");
			Assert.Equal(property, PropertyInfoTypeConverter.ConvertFrom(PropertyInfoTypeConverter.ConvertTo(property)));
			// An unknown declaring type likewise gives null rather than an exception.
			Assert.Null(PropertyInfoTypeConverter.ConvertFrom("No.Such.Type.Age"));
		}

		[Fact]
		public void TimesGoToTextAndBack() {
			var now = Time.Now;
			// For Now to come back equal, ToString must keep every part of the value that equality
			// compares.
			Assert.Equal(now, Time.Parse(now.ToString()));
			Assert.Equal("07:05:09", Time.Parse("07:05:09").ToString());
			Assert.Throws<FormatException>(() => Time.Parse("seven"));
		}
	}
}
