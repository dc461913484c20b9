/*
 * Edits a range value with a slider and a text box placed side by side. A static constructor finds
 * the Range<T> base of TRange and the TRange constructor that takes T, and the slider's limits
 * come from the type's range attribute. The slider holds the value: moving it rewrites the text
 * converted to T, and the text reaches the slider only when the box loses focus.
 */
using System;
using System.Diagnostics.Contracts;
using System.Windows;
using System.Windows.Controls;

using Jalmevia.DataTypes;
using Jalmevia.Ranges;

using JalmeviaDisplayNameAttribute = Jalmevia.Extensions.DisplayNameExtensions.JalmeviaDisplayNameAttribute;
using Range = Jalmevia.Ranges.Range;

namespace Jalmevia.WpfControls {

	public class RangeControl<TRange> : Grid, IValueControl, IValueContainer<TRange>
	where TRange : IRange {
		internal ColumnDefinition fTextBoxColumn;

		private static readonly Type fPropertyDataType;
		private static readonly System.Reflection.ConstructorInfo fRangeConstructor;

		/// <summary>
		/// Walks up TRange's base types to the first Range&lt;T&gt;. If none is found, the first
		/// use of this RangeControl&lt;TRange&gt; fails with a TypeInitializationException wrapping
		/// the ApplicationException.
		/// </summary>
		static RangeControl() {
			Type type = typeof( TRange );
			while (type != null) {
				// The IsGenericType test comes first because GetGenericTypeDefinition throws on
				// non-generic types.
				if (type.IsGenericType )
				if (type.GetGenericTypeDefinition() == typeof( Range<> )) {
					Type dataType = type.GetGenericArguments()[0];
					fPropertyDataType = dataType;
					fRangeConstructor = typeof( TRange ).GetConstructor( new Type[] { dataType } );
					return;
				}
				type = type.BaseType;
			}
			throw new ApplicationException( "Can't find the Range constructor." );
		}


		private Slider fSlider = new Slider();
		private TextBox fTextBox = new TextBox();

		public RangeControl() {
			ColumnDefinition column1 = new ColumnDefinition();
			column1.Width = new GridLength( 1, GridUnitType.Star );
			ColumnDefinitions.Add( column1 );
			ColumnDefinition column2 = new ColumnDefinition();
			column2.Width = new GridLength( 100, GridUnitType.Pixel );
			ColumnDefinitions.Add( column2 );
			fTextBoxColumn = column2;
			RowDefinition row1 = new RowDefinition();
			row1.Height = new GridLength( 1, GridUnitType.Star );
			RowDefinitions.Add( row1 );

			Children.Add( fSlider );
			Children.Add( fTextBox );

			SetColumn( fSlider, 0 );
			SetRow( fSlider, 0 );
			SetColumn( fTextBox, 1 );
			SetRow( fTextBox, 0 );

			fSlider.ValueChanged += fSlider_ValueChanged;
			fTextBox.LostFocus += fTextBox_LostFocus;

			global::Jalmevia.Ranges.RangeAttribute rangeAttribute = Range.GetRangeAttribute( typeof( TRange ) );
			fSlider.Minimum = Convert.ToDouble( rangeAttribute.MinimumValue );
			fSlider.Maximum = Convert.ToDouble( rangeAttribute.MaximumValue );
			// Fills the text box now so that it shows the slider's value before any user change.
			p_GetSliderValue();
		}

		private void fTextBox_LostFocus( object sender, RoutedEventArgs e ) {
			try {
				Double value;
				// A parsed number goes to the slider, which keeps it within its limits; when the
				// value changes, ValueChanged rewrites the text. Text that does not parse is
				// replaced by the slider's value.
				if (Double.TryParse( fTextBox.Text, out value ))
					fSlider.Value = value;
				else
					p_GetSliderValue();
			} catch {
				p_GetSliderValue();
			}
		}

		private void fSlider_ValueChanged( object sender, RoutedPropertyChangedEventArgs<Double> e ) {
			p_GetSliderValue();
		}

		private void p_GetSliderValue() {
			Type cType = fPropertyDataType;
			if (cType == null)
				fTextBox.Text = fSlider.Value.ToString();
			else {
				// Shows the slider value as T, so an Int32 range displays 3.6 as 4.
				Object value = Convert.ChangeType( fSlider.Value, cType );
				fTextBox.Text = value.ToString();
			}
		}


		public void Clear() {
			fSlider.Value = fSlider.Minimum;
		}

		public bool IsReadOnly {
			get {
				return !IsEnabled;
			}
			set {
				IsEnabled = !value;
			}
		}

		public TRange Value {
			get {
				Double value = fSlider.Value;
				// Converts the slider's double to T and builds a TRange through the constructor
				// found by the static constructor.
				Object valueAsRangeDataType = Convert.ChangeType( value, fPropertyDataType );
				Object rangeObject = fRangeConstructor.Invoke( new Object[] { valueAsRangeDataType } );
				return (TRange) rangeObject;
			}
			set {
				// A null range moves the slider to 0, which the slider then keeps within its
				// limits.
				if (value == null)
					fSlider.Value = 0;
				else
					fSlider.Value = Convert.ToDouble( value.Value );
			}
		}

		Object IValueContainer.Value {
			get {
				return Value;
			}
			set {
				Value = (TRange) value;
			}
		}
	}
}
