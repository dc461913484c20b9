/*
 * Converts between a PropertyInfo and the text "declaring type's full name, a dot, property name".
 * The TypeConverter overrides accept only strings and forward to the two static methods. Reading
 * splits at the last dot, so "A.B.Person.Name" gives type "A.B.Person" and property "Name".
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Jalmevia.DataTypes;

namespace Jalmevia.Extensions {
	/// <summary>
	/// Writes a property as Namespace.Type.Property, and reads it back.
	/// </summary>
	public class PropertyInfoTypeConverter : TypeConverter {
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
			return sourceType == typeof(string);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
			return destinationType == typeof(string);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
			return ConvertFrom((string)value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
			return ConvertTo((PropertyInfo)value);
		}

		/// <summary>
		/// The property, or null when the type or the property is unknown.
		/// </summary>
		public static PropertyInfo ConvertFrom(string value) {
			var lastDot = value.LastIndexOf('.');
			// Text with no dot names no type, so it gives null instead of throwing.
			if (lastDot < 0) return null;
			var type = TypeWrapperTypeConverter.ConvertFrom(value.Substring(0, lastDot)).Value;
			return type == null ? null : type.GetProperty(value.Substring(lastDot + 1));
		}

		public static string ConvertTo(PropertyInfo property) {
			// This uses DeclaringType, so an inherited property is written under its base class's
			// name.
			return property == null ? null : property.DeclaringType.FullName + "." + property.Name;
		}
	}
}
