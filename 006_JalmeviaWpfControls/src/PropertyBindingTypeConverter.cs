/*
 * Turns property bindings to and from strings. PropertyBindingTypeConverter reads
 * "Type.Property=Display name", and GridPropertyBindingTypeConverter adds an optional ",width"
 * before the '='. GridPropertyBindingsTypeConverter splits a ';'-separated list, or expands
 * "Type.*", into an ObservableCollection of grid bindings. The instance overrides handle only
 * strings or the matching binding type and return null for anything else. The property part is
 * handed to PropertyInfoTypeConverter in both directions.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Collections.ObjectModel;

using Jalmevia.Extensions;

using JalmeviaDisplayNameAttribute = Jalmevia.Extensions.DisplayNameExtensions.JalmeviaDisplayNameAttribute;
using System.Windows;
using System.Windows.Controls;
using Jalmevia.WpfControls.BoundGridParts;

namespace Jalmevia.WpfControls {
	public class PropertyBindingTypeConverter : TypeConverter {

		public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType ) {
			return sourceType == typeof( String );
		}

		public override bool CanConvertTo( ITypeDescriptorContext context, Type destinationType ) {
			return destinationType == typeof( String );
		}

		public override object ConvertFrom( ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value ) {
			return ConvertFrom( value as String );
		}

		public override object ConvertTo( ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType ) {
			return ConvertTo( value as PropertyBinding );
		}

		// Namespace.Type.Property=Display name (the display name is optional).
		public static PropertyBinding ConvertFrom( String value ) {
			if (String.IsNullOrEmpty( value ))
				return null;
			PropertyBinding propertyBinding = new PropertyBinding();
			// Only the first '=' splits, so the display name may itself contain '='. The text "X="
			// gives an empty display name rather than a null one, and ConvertTo writes it back as
			// "X=".
			Int32 indexOfEquals = value.IndexOf( '=' );
			if (indexOfEquals != -1) {
				propertyBinding.DisplayName = value.Substring( indexOfEquals + 1 );
				value = value.Substring( 0, indexOfEquals );
			}
			propertyBinding.Property = PropertyInfoTypeConverter.ConvertFrom( value );
			return propertyBinding;
		}

		public static String ConvertTo( PropertyBinding propertyBinding ) {
			if (propertyBinding == null)
				return null;
			String strProperty = PropertyInfoTypeConverter.ConvertTo( propertyBinding.Property );
			// A null display name leaves out the '=' entirely, matching the form that ConvertFrom
			// reads.
			if (propertyBinding.DisplayName == null)
				return strProperty;
			return strProperty + '=' + propertyBinding.DisplayName;
		}
	}

	public class GridPropertyBindingTypeConverter : TypeConverter {

		public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType ) {
			return sourceType == typeof( String );
		}

		public override bool CanConvertTo( ITypeDescriptorContext context, Type destinationType ) {
			return destinationType == typeof( String );
		}

		public override object ConvertFrom( ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value ) {
			return ConvertFrom( value as String );
		}

		public static GridPropertyBinding ConvertFrom( String value ) {
			if (String.IsNullOrEmpty( value ))
				return null;
			// The display name is cut off first, so commas inside it are not taken as the width
			// separator.
			Int32 indexOfEquals = value.IndexOf( '=' );
			String displayName = null;
			if (indexOfEquals != -1) {
				displayName = value.Substring( indexOfEquals + 1 );
				value = value.Substring( 0, indexOfEquals );
			}

			// Without a comma the width stays the default GridLength, which is Auto.
			GridLength gridLength = new GridLength();
			Int32 indexOfComma = value.IndexOf( ',' );
			if (indexOfComma != -1) {
				String subString = value.Substring( indexOfComma + 1 );
				value = value.Substring( 0, indexOfComma );
				// Width text means pixels unless it ends in '*', and empty text counts as 1. So
				// "Name,*" is one star, "Name,2*" is two stars, "Name,120" is 120 pixels and
				// "Name," is one pixel.
				GridUnitType gridUnitType = GridUnitType.Pixel;
				if (subString.EndsWith( "*" )) {
					gridUnitType = GridUnitType.Star;
					subString = subString.Substring( 0, subString.Length - 1 );
				}
				double lengthValue = 1;
				if (!String.IsNullOrEmpty( subString ))
					lengthValue = double.Parse( subString, System.Globalization.CultureInfo.InvariantCulture );
				gridLength = new GridLength( lengthValue, gridUnitType );
			}

			var property = PropertyInfoTypeConverter.ConvertFrom( value );
			GridPropertyBinding gpb = new GridPropertyBinding();
			gpb.DisplayName = displayName;
			gpb.Property = property;
			gpb.Width = gridLength;
			return gpb;
		}

		public override object ConvertTo( ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType ) {
			return ConvertTo( value as GridPropertyBinding );
		}

		public static String ConvertTo( GridPropertyBinding propertyBinding ) {
			if (propertyBinding == null)
				return null;
			StringBuilder sb = new StringBuilder();
			var property = propertyBinding.Property;
			String strProperty = PropertyInfoTypeConverter.ConvertTo( property );
			sb.Append( strProperty );
			GridLength gridLength = propertyBinding.Width;
			// Auto widths are left out, which ConvertFrom reads back as Auto; a width of 120
			// pixels writes ",120" and two stars write ",2*".
			if (!gridLength.IsAuto) {
				sb.Append( ',' );
				sb.Append( gridLength.Value.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
				if (gridLength.IsStar)
					sb.Append( '*' );
			}
			String displayName = propertyBinding.DisplayName;
			if (displayName != null) {
				sb.Append( '=' );
				sb.Append( displayName );
			}
			return sb.ToString();
		}
	}

	public class GridPropertyBindingsTypeConverter : TypeConverter {

		public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType ) {
			return sourceType == typeof( String );
		}

		public override bool CanConvertTo( ITypeDescriptorContext context, Type destinationType ) {
			return destinationType == typeof( String );
		}


		public override object ConvertFrom( ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value ) {
			String strValue = value as String;
			if (String.IsNullOrEmpty( strValue ))
				return null;
			// A trailing ".*" binds every public property of the named type, each with Auto width
			// and no display name; if the type comes back null, the result is null.
			if (strValue.EndsWith( ".*" )) {
				// Todos as propriedades.
				strValue = strValue.Substring( 0, strValue.Length - 2 );
				Type type = Jalmevia.DataTypes.TypeWrapperTypeConverter.ConvertFrom( strValue ).Value;
				if (type == null)
					return null;
				var properties = type.GetProperties();
				Int32 propertyCount = properties.Length;
				GridPropertyBinding[] gridPropertyBindingProperties = new GridPropertyBinding[propertyCount];
				for (Int32 i = 0; i < propertyCount; i++) {
					gridPropertyBindingProperties[i] = new GridPropertyBinding() { Property = properties[i] };
				}
				return new ObservableCollection<GridPropertyBinding>( gridPropertyBindingProperties );
			} else {
				String typeName = null;
				// An optional "Prefix:" names a type. The prefix and a '.' are put in front of
				// each item whose property part, before any ',' or '=', has no '.'. For example,
				// "Ns.Customer:Name,100;Ns.Order.Id" gives the items "Ns.Customer.Name,100" and
				// "Ns.Order.Id".
				Int32 indexOfColon = strValue.IndexOf( ':' );
				if (indexOfColon != -1) {
					typeName = strValue.Substring( 0, indexOfColon ) + '.';
					strValue = strValue.Substring( indexOfColon + 1 );
				}
				String[] values = strValue.Split( ';' );
				// A trailing ';' yields an empty last item; without a prefix, that item converts
				// to a null entry.
				Int32 valueCount = values.Length;
				GridPropertyBinding[] gridPropertyBindingProperties = new GridPropertyBinding[valueCount];
				for (Int32 i = 0; i < valueCount; i++) {
					var item = values[i];
					if (typeName != null && item.Split( ',', '=' )[0].IndexOf( '.' ) == -1)
						item = typeName + item;
					GridPropertyBinding gpb = GridPropertyBindingTypeConverter.ConvertFrom( item );
					gridPropertyBindingProperties[i] = gpb;
				}
				return new ObservableCollection<GridPropertyBinding>( gridPropertyBindingProperties );
			}
		}

		public override object ConvertTo( ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType ) {
			// Anything that is not an ObservableCollection<GridPropertyBinding> converts to null.
			var collection = value as ObservableCollection<GridPropertyBinding>;
			if (collection == null)
				return null;
			// An empty collection returns early, so the sb.Length-- below always has a trailing
			// ';' to remove.
			if (collection.Count == 0)
				return "";
			StringBuilder sb = new StringBuilder();
			foreach (var property in collection) {
				// Each item is written out whole, so the output never uses the prefix or ".*"
				// shorthand that ConvertFrom accepts.
				String conversion = GridPropertyBindingTypeConverter.ConvertTo( property );
				sb.Append( conversion );
				sb.Append( ';' );
			}
			sb.Length--; // remove last ';';
			return sb.ToString();
		}
	}

}
