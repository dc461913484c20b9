/*
 * Wraps a value control with a Label stacked above it. Clear, IsReadOnly and Value are forwarded
 * to the wrapped control, while DisplayName reads and writes the label text.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Jalmevia.DataTypes;

namespace Jalmevia.WpfControls {
	public class LabellerControl : UserControl, IValueControl, IValueContainer, IHasDisplayName {
		internal IValueControl fControl;
		private Label fLabel;

		public LabellerControl( UIElement controlToLabel, String displayName ) {
			// Throws InvalidCastException if the element does not implement IValueControl.
			fControl = (IValueControl) controlToLabel;
			StackPanel panel = new StackPanel();
			UIElementCollection children = panel.Children;
			Label label = new Label();
			label.Content = displayName;
			children.Add( label );
			// A StackPanel stacks vertically by default, so the label sits above the control.
			children.Add( controlToLabel );
			fLabel = label;
			Content = panel;
		}

		public String DisplayName {
			get { return (String) fLabel.Content; }
			set { fLabel.Content = value; }
		}

		public void Clear() {
			fControl.Clear();
		}

		public Boolean IsReadOnly {
			get {
				return fControl.IsReadOnly;
			}
			set {
				fControl.IsReadOnly = value;
			}
		}

		public Object Value {
			get {
				return fControl.Value;
			}
			set {
				fControl.Value = value;
			}
		}
	}

}
