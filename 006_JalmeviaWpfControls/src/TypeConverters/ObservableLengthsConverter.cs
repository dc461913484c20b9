/*
 * Converts between comma-separated text and collections of GridLength, so a property can be set
 * from a string such as "Auto, 100, 2*". Each piece is trimmed and parsed by one shared
 * GridLengthConverter. The reverse direction joins each length's ToString output with commas.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;

namespace Jalmevia.WpfControls.TypeConverters
{
	public sealed class ObservableLengthsConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return (sourceType == typeof(string));
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return (destinationType == typeof(string));
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			var source = value as string;

			if (source == null)
				return null;

			var lengths = FromString(source, culture);

			return new ObservableCollection<GridLength>(lengths);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType != typeof(string))
				throw new ArgumentException("The only conversion supported is to string.", "destinationType");

			// The value is cast directly, so anything that is not an IEnumerable<GridLength>
			// throws InvalidCastException here.
			var lengths = (IEnumerable<GridLength>)value;
			return ToString(lengths);
		}

		private static readonly GridLengthConverter _converter = new GridLengthConverter();

		public static GridLength[] FromString(string lengths, CultureInfo culture = null)
		{
			var strings = lengths.Split(',');
			var count = strings.Length;
			if (count == 0)
				return null;

			var result = new GridLength[count];

			for (var i = 0; i < count; i++)
			{
				var source = strings[i].Trim();
				// The culture is passed along, but the item converter parses numbers with the
				// invariant culture regardless.
				result[i] = (GridLength)_converter.ConvertFrom(null, culture, source);
			}

			return result;
		}

		public static string ToString(IEnumerable<GridLength> lengths)
		{
			var builder = new StringBuilder();
			foreach (var length in lengths)
			{
				builder.Append(length.ToString());
				builder.Append(',');
			}

			// An empty sequence yields null rather than an empty string; otherwise the trailing
			// comma is dropped, giving text such as "Auto,100,2*".
			if (builder.Length == 0)
				return null;

			builder.Length -= 1;
			return builder.ToString();
		}
	}
}
