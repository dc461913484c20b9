using System;
using System.Reflection;
using System.Windows.Controls;

using Jalmevia.DataTypes;

namespace Jalmevia.WpfControls {

	// Edits a string, or a type made from text by its static Parse(String) (such as Time or EmailString), in a
	// text box. An empty text is null; a text that Parse refuses throws when the value is read.
	public class TextControl : UserControl, IValueControl, IHasPreferredDataType, IValueContainer<String> {
		private TextBox fTextBox = new TextBox();

		public TextControl() {
			Content = fTextBox;
			PreferredDataType = typeof( String );
		}

		public static Boolean CanEdit( Type dataType ) {
			return dataType == typeof( String ) || p_GetParse( dataType ) != null;
		}

		private static MethodInfo p_GetParse( Type dataType ) {
			// Only a public static Parse taking exactly one String counts.
			return dataType.GetMethod( "Parse", BindingFlags.Public | BindingFlags.Static, new Type[] { typeof( String ) } );
		}

		public Type PreferredDataType { get; set; }

		public String Value {
			get {
				String text = fTextBox.Text;
				if (text == "")
					return null;
				return text;
			}
			set {
				fTextBox.Text = value;
			}
		}

		Object IValueContainer.Value {
			get {
				String text = Value;
				// PreferredDataType starts as String, so the text is returned unparsed until
				// another type is set.
				if (text == null || PreferredDataType == typeof( String ))
					return text;
				// DoNotWrapExceptions lets Parse's own exception reach the caller instead of a
				// TargetInvocationException.
				return p_GetParse( PreferredDataType ).Invoke( null, BindingFlags.DoNotWrapExceptions, null, new Object[] { text }, null );
			}
			set {
				// Stored through ToString, so reading back parses that text with the type's Parse.
				Value = value == null ? null : value.ToString();
			}
		}

		public void Clear() {
			fTextBox.Clear();
		}

		public Boolean IsReadOnly {
			get {
				return fTextBox.IsReadOnly;
			}
			set {
				fTextBox.IsReadOnly = value;
			}
		}
	}

}
