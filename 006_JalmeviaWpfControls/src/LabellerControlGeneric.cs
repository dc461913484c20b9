/*
 * Adds a strongly typed Value that goes through IValueContainer<T> and hides the object-typed base
 * Value. The constructor throws InvalidCastException if the control lacks that interface.
 */
using System;
using System.Windows;

using Jalmevia.DataTypes;

namespace Jalmevia.WpfControls {
	public class LabellerControl<T> : LabellerControl, IValueContainer<T> {
		private IValueContainer<T> fTypedControl;
		public LabellerControl( UIElement control, String displayName )
			: base( control, displayName ) {

			fTypedControl = (IValueContainer<T>) control;
		}

		public new T Value {
			get {
				return fTypedControl.Value;
			}
			set {
				fTypedControl.Value = value;
			}
		}

	}

}
