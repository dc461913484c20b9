/*
 * Edits a Boolean or Boolean? in one check box: PreferredDataType switches three-state mode on
 * only for Boolean?, and every value view reads or writes IsChecked.
 */
using System;
using System.Windows.Controls;

using Jalmevia.DataTypes;

namespace Jalmevia.WpfControls {

	// Edits a Boolean in a check box; three-state for Boolean?.
	public class CheckBoxControl : UserControl, IValueControl, IHasPreferredDataType, IValueContainer<Boolean>, IValueContainer<Boolean?> {
		private CheckBox fCheckBox = new CheckBox();

		public CheckBoxControl() {
			Content = fCheckBox;
		}

		public Type PreferredDataType {
			get {
				return fCheckBox.IsThreeState ? typeof( Boolean? ) : typeof( Boolean );
			}
			set {
				fCheckBox.IsThreeState = value == typeof( Boolean? );
			}
		}

		public Boolean? Value {
			get {
				return fCheckBox.IsChecked;
			}
			set {
				fCheckBox.IsChecked = value;
			}
		}

		/// <summary>
		/// An unset three-state box (null) reads as false here.
		/// </summary>
		Boolean IValueContainer<Boolean>.Value {
			get {
				return fCheckBox.IsChecked == true;
			}
			set {
				fCheckBox.IsChecked = value;
			}
		}

		Object IValueContainer.Value {
			get {
				// Only a three-state box can give null; otherwise the value is always a Boolean.
				if (fCheckBox.IsThreeState)
					return Value;
				return fCheckBox.IsChecked == true;
			}
			set {
				// The cast throws for anything but null or a Boolean.
				Value = (Boolean?) value;
			}
		}

		public void Clear() {
			fCheckBox.IsChecked = fCheckBox.IsThreeState ? null : false;
		}

		public Boolean IsReadOnly {
			get {
				return !IsEnabled;
			}
			set {
				// Read-only disables the whole control rather than just the box.
				IsEnabled = !value;
			}
		}
	}

}
