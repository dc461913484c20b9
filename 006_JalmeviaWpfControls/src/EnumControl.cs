/*
 * Offers a combo box of every value of the enum type given through PreferredDataType, each wrapped
 * in an EnumWrapper, and exposes the chosen value as an Enum.
 */
using System;
using System.Windows.Controls;

using Jalmevia.DataTypes;

using JalmeviaDisplayNameAttribute = Jalmevia.Extensions.DisplayNameExtensions.JalmeviaDisplayNameAttribute;

namespace Jalmevia.WpfControls {

	public class EnumControl : UserControl, IHasPreferredDataType, IValueControl, IValueContainer<Enum> {
		private Type fPreferredDataType;
		private ComboBox fComboBox = new ComboBox();

		public EnumControl() {
			Content = fComboBox;
		}

		public Type PreferredDataType {
			get {
				return fPreferredDataType;
			}
			// Replacing the type clears all items and so drops any selection; a null type leaves
			// the list empty.
			set {
				fPreferredDataType = value;
				ItemCollection items = fComboBox.Items;
				items.Clear();
				if (value != null) {
					Array values = Enum.GetValues( value );
					foreach (Enum item in values) {
						EnumWrapper enumWrapper = new EnumWrapper( item );
						items.Add( enumWrapper );
					}
				}
			}
		}

		public Enum Value {
			get {
				object item = fComboBox.SelectedItem;
				if (item == null)
					return null;
				return ((EnumWrapper) item).Value;
			}
			set {
				// The item is selected only if the combo box holds one equal to the new wrapper,
				// so this depends on how EnumWrapper compares.
				fComboBox.SelectedItem = new EnumWrapper( value );
			}
		}

		Object IValueContainer.Value {
			get {
				return Value;
			}
			set {
				Value = (Enum) value;
			}
		}

		public void Clear() {
			fComboBox.SelectedIndex = -1;
		}

		Boolean IValueControl.IsReadOnly {
			get {
				return !IsEnabled;
			}
			set {
				IsEnabled = !value;
			}
		}
	}


}
