/*
 * Pairs a reflected property with an optional display name, and GridPropertyBinding adds a column
 * width. Both are turned to and from strings by their type converters.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using Jalmevia.DataTypes;
using Jalmevia.Extensions;
using Jalmevia.Extensions.DisplayNameExtensions;

using JalmeviaDisplayNameAttribute = Jalmevia.Extensions.DisplayNameExtensions.JalmeviaDisplayNameAttribute;

namespace Jalmevia.WpfControls {
	[TypeConverter( typeof( PropertyBindingTypeConverter ) )]
	public class PropertyBinding {

		[TypeConverter( typeof( PropertyInfoTypeConverter ) )]
		public PropertyInfo Property {
			get;
			set;
		}

		public String DisplayName {
			get;
			set;
		}

		/// <summary>
		/// Falls back from the explicit display name to the property's own display name, and then
		/// to null when neither is set.
		/// </summary>
		public override string ToString() {
			String displayName = DisplayName;
			if (displayName != null)
				return displayName;
			PropertyInfo property = Property;
			if (property != null)
				return property.GetDisplayName();
			return null;
		}

		public static implicit operator PropertyBinding( PropertyInfo propertyInfo ) {
			PropertyBinding pb = new PropertyBinding();
			pb.Property = propertyInfo;
			return pb;
		}
	}

	[TypeConverter( typeof( GridPropertyBindingTypeConverter ) )]
	public class GridPropertyBinding : PropertyBinding {

		/// <summary>
		/// When left unset this is the default GridLength, which is Auto.
		/// </summary>
		public GridLength Width {
			get;
			set;
		}
	}

}
