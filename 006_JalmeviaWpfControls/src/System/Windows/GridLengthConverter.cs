/*
 * Parses text into a GridLength. Null or empty text gives the default GridLength, and "auto" in
 * any casing gives Auto. Text ending in '*' gives a star length, and anything else is read as a
 * pixel number using the invariant culture.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace System.Windows
{
	public sealed class GridLengthConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return (sourceType == typeof(string));
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value == null)
				return new GridLength();

			var source = value.ToString();
			var length = source.Length;
			switch (length)
			{
				case 0:
					return new GridLength();
				case 4:
					if (source.ToLowerInvariant().Equals("auto"))
					{
						return new GridLength(1, GridUnitType.Auto);
					}
					break;
			}

			var type = GridUnitType.Pixel;
			if (source[length - 1] == '*')
			{
				// A lone "*" means 1*, while "2.5*" has its star stripped and parses 2.5 as the
				// star value.
				if (length == 1)
				{
					return new GridLength(1, GridUnitType.Star);
				}

				type = GridUnitType.Star;
				source = source.Substring(0, length - 1);
			}

			var number = Double.Parse(source, CultureInfo.InvariantCulture);
			return new GridLength(number, type);
		}
	}
}
