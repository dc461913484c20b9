using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows.Controls;

using Jalmevia.DataTypes;

namespace Jalmevia.WpfControls {

	// Shows the properties of DataSource that PropertyBindings names, one ValueControl each (read-only where the
	// property can't be written); a user's edit is written back to DataSource. A change of DataSource or of
	// PropertyBindings shows them again.
	public class ObjectBoundControl : UserControl {
		private StackPanel fPanel = new StackPanel();
		private Object fDataSource;

		public ObjectBoundControl() {
			PropertyBindings = new ObservableCollection<PropertyBinding>();
			// Any add, remove or replace of a binding rebuilds every control, not only the changed
			// one.
			PropertyBindings.CollectionChanged += ( a, b ) => p_Recreate();
			Content = new ScrollViewer() { Content = fPanel };
		}

		public ObservableCollection<PropertyBinding> PropertyBindings { get; private set; }

		public Object DataSource {
			get {
				return fDataSource;
			}
			set {
				fDataSource = value;
				p_Recreate();
			}
		}

		private void p_Recreate() {
			fPanel.Children.Clear();
			// Each handler captures this local, so it writes to the object it was built from.
			Object dataSource = fDataSource;
			if (dataSource == null)
				return;

			foreach (PropertyBinding propertyBinding in PropertyBindings) {
				PropertyInfo property = propertyBinding.Property;
				ValueControl valueControl = new ValueControl();
				valueControl.IsReadOnly = !property.CanWrite;
				valueControl.DataType = (TypeWrapper) property.PropertyType;
				valueControl.DisplayName = propertyBinding.ToString();
				valueControl.Value = property.GetValue( dataSource );
				valueControl.ValueChanged += ( sender, args ) => {
					// Only edits flagged as user actions are written back, and never to a property
					// without a setter.
					if (args.WasChangedByUserAction && property.CanWrite)
						property.SetValue( dataSource, valueControl.Value );
				};
				fPanel.Children.Add( valueControl );
			}
		}
	}

}
