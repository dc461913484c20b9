using System;
using System.Collections.Generic;
using System.Windows;

using Jalmevia.DataTypes;
using Jalmevia.Ranges;

namespace Jalmevia.WpfControls {

	// Creates the editor of a data type, labelled with its display name.
	public static class ControlFactory {
		private static readonly Dictionary<Type, Type> fControlTypes = new Dictionary<Type, Type>();

		static ControlFactory() {
			Register<TextControl>();
			Register<CheckBoxControl>();
			Register<DateControl>();
			Register<PasswordControl>();
			Register<EnumControl>();
		}

		// The control T becomes the editor of every X of the IValueContainer<X> it implements.
		public static void Register<T>() where T : UIElement, IValueControl, new() {
			// Registration and lookup share the dictionary, so both take the same lock.
			lock (fControlTypes) {
				foreach (Type interfaceType in typeof( T ).GetInterfaces())
					if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof( IValueContainer<> ))
						fControlTypes[interfaceType.GetGenericArguments()[0]] = typeof( T );
			}
		}

		// The editor of the data type (or of its nearest base type, as Enum for an enum), a RangeControl for a
		// Range type, or a TextControl for a type made from text; wrapped in a LabellerControl. Null when none fits.
		public static UIElement TryCreate( Type dataType, String displayName ) {
			UIElement control = null;
			lock (fControlTypes) {
				// Walks to base types and stops at the first control found. For an enum this
				// reaches Enum.
				for (Type type = dataType; type != null && control == null; type = type.BaseType) {
					Type controlType;
					if (fControlTypes.TryGetValue( type, out controlType ))
						control = (UIElement) Activator.CreateInstance( controlType );
					else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof( Range<> ))
						control = (UIElement) Activator.CreateInstance( typeof( RangeControl<> ).MakeGenericType( dataType ) );
				}
			}
			// A type with no registered editor and no Range base falls back to text when
			// TextControl can edit it.
			if (control == null && TextControl.CanEdit( dataType ))
				control = new TextControl();
			if (control == null)
				return null;

			// Set before wrapping: a CheckBoxControl given Boolean? becomes three-state.
			IHasPreferredDataType hasPreferredDataType = control as IHasPreferredDataType;
			if (hasPreferredDataType != null)
				hasPreferredDataType.PreferredDataType = dataType;

			// A typed labeller only when the control implements IValueContainer of exactly this
			// type. CheckBoxControl for Boolean gives LabellerControl<Boolean>; other controls get
			// the untyped one.
			if (typeof( IValueContainer<> ).MakeGenericType( dataType ).IsInstanceOfType( control ))
				return (UIElement) Activator.CreateInstance( typeof( LabellerControl<> ).MakeGenericType( dataType ), control, displayName );
			return new LabellerControl( control, displayName );
		}
	}

}
