using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Jalmevia.Extensions.DisplayNameExtensions;

namespace Jalmevia.DataTypes {
	/// <summary>
	/// A System.Type that can be written as text (its full name), as in XAML.
	/// </summary>
	[TypeConverter(typeof(TypeWrapperTypeConverter))]
	public struct TypeWrapper {
		public TypeWrapper(Type value) {
			Value = value;
		}

		public Type Value { get; }

		public static explicit operator TypeWrapper(Type type) {
			return new TypeWrapper(type);
		}

		public static explicit operator Type(TypeWrapper typeWrapper) {
			return typeWrapper.Value;
		}
	}

	public class TypeWrapperTypeConverter : TypeConverter {
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
			return sourceType == typeof(string);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
			return destinationType == typeof(string);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
			// CanConvertFrom admits only strings, so the cast expects one.
			return ConvertFrom((string)value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
			// The value must be a boxed TypeWrapper; the culture and destinationType are not used,
			// and the result is a string or null.
			return ConvertTo((TypeWrapper)value);
		}

		/// <summary>
		/// Finds the type by its full name in the loaded assemblies; an unknown name gives a null Value.
		/// </summary>
		public static TypeWrapper ConvertFrom(string typeName) {
			// Type.GetType alone finds a plain full name only in the calling assembly and the core
			// library, so every loaded assembly is then searched. The first match in load order
			// wins, and assemblies not yet loaded are never searched.
			var type = Type.GetType(typeName) ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(typeName)).FirstOrDefault(found => found != null);
			return new TypeWrapper(type);
		}

		public static string ConvertTo(TypeWrapper typeWrapper) {
			// The full name is written, not the assembly-qualified name, so reading it back
			// depends on the assembly being loaded.
			return typeWrapper.Value == null ? null : typeWrapper.Value.FullName;
		}
	}

	/// <summary>
	/// An enum value shown by its display name. Two wrappers of the same value are equal.
	/// </summary>
	public sealed class EnumWrapper {
		public EnumWrapper(Enum value) {
			Value = value;
		}

		public Enum Value { get; }

		public override bool Equals(object obj) {
			var other = obj as EnumWrapper;
			// The static Equals makes two null Values equal, and it compares boxed enums by type
			// and value.
			return other != null && Equals(Value, other.Value);
		}

		public override int GetHashCode() {
			// Agrees with Equals: equal values give equal hashes, and null gives 0.
			return Value == null ? 0 : Value.GetHashCode();
		}

		public override string ToString() {
			// A flags combination or an undefined value has no field of its own: its text is shown.
			var field = Value.GetType().GetField(Value.ToString());
			return field == null ? Value.ToString() : field.GetDisplayName();
		}
	}
}
