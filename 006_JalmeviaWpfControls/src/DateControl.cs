/*
 * Edits an optional date through a year text box and month and day combo boxes placed side by
 * side. Each combo box holds a blank entry at index 0, so SelectedIndex is the month or day number
 * and 0 means unset. Editing the year or picking a month reruns p_RecreateDays, which sizes the
 * day list to the chosen month.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Jalmevia.DataTypes;

using JalmeviaDisplayNameAttribute = Jalmevia.Extensions.DisplayNameExtensions.JalmeviaDisplayNameAttribute;

namespace Jalmevia.WpfControls {

	public class DateControl : UserControl, IValueControl, IValueContainer<Date>, IValueContainer<Date?> {
		private TextBox fTextYear;
		private ComboBox fComboMonth, fComboDay;

		public DateControl() {
			{
				// Create TextYear
				TextBox textYear = new TextBox();
				textYear.Width = 50;
				textYear.TextChanged += ( a, b ) => p_RecreateDays();
				fTextYear = textYear;
			}

			{
				// Create ComboMonth
				ComboBox comboMonth = new ComboBox();
				comboMonth.Width = 50;
				comboMonth.Items.Add( "" );
				comboMonth.SelectionChanged += ( a, b ) => p_RecreateDays();
				for (Int32 i = 1; i <= 12; i++)
					comboMonth.Items.Add( i );
				fComboMonth = comboMonth;
			}

			{
				// Create ComboDay
				ComboBox comboDay = new ComboBox();
				comboDay.Width = 50;
				comboDay.Items.Add( "" );
				// Days 1 to 28 fit every month, so they stand until a year and month are known.
				for (Int32 i = 1; i <= 28; i++)
					comboDay.Items.Add( i );
				fComboDay = comboDay;
			}

			StackPanel panel = new StackPanel();
			panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
			panel.Children.Add( fTextYear );
			panel.Children.Add( fComboMonth );
			panel.Children.Add( fComboDay );
			Content = panel;
		}

		/// <summary>
		/// Does nothing until the year parses within 1 to 9999 and a month is chosen. It then trims
		/// or extends the day items; for example, February 2023 drops 31, 30 and 29 from a list
		/// ending at 31.
		/// </summary>
		private void p_RecreateDays() {
			String strYear = fTextYear.Text;
			if (String.IsNullOrEmpty( strYear ))
				return;
			Int32 year;
			if (!Int32.TryParse( strYear, out year ))
				return;
			if (year < 1 || year > 9999)
				return;
			Int32 month = fComboMonth.SelectedIndex;
			if (month < 1)
				return;
			Int32 days = DateTime.DaysInMonth( year, month );
			Int32 itemCount = fComboDay.Items.Count - 1;

			for (int i = itemCount; i > days; i--)
				fComboDay.Items.RemoveAt( i );
			for (int i = itemCount + 1; i <= days; i++)
				fComboDay.Items.Add( i );
		}

		public Date? Value {
			get {
				Int32 day = fComboDay.SelectedIndex;
				Int32 month = fComboMonth.SelectedIndex;
				Int32 year;
				if (day < 1 || month < 1 || !Int32.TryParse( fTextYear.Text, out year ))
					return null;
				return new Date( year, month, day );
			}
			// The year and month are set before the day because each triggers p_RecreateDays, so a
			// day such as 31 is already in the list when it is selected.
			set {
				if (value.HasValue) {
					Date date = value.Value;
					fTextYear.Text = date.Year.ToString();
					fComboMonth.SelectedIndex = date.Month;
					fComboDay.SelectedIndex = date.Day;
				} else {
					fTextYear.Clear();
					fComboMonth.SelectedIndex = 0;
					fComboDay.SelectedIndex = 0;
				}
			}
		}

		Date IValueContainer<Date>.Value {
			get {
				// Throws InvalidOperationException when any part is unset, because the nullable is
				// then empty.
				return Value.Value;
			}
			set {
				Value = value;
			}
		}

		Object IValueContainer.Value {
			get {
				return Value;
			}
			set {
				Value = (Date?) value;
			}
		}


		public void Clear() {
			fTextYear.Clear();
			fComboMonth.SelectedIndex = 0;
			fComboDay.SelectedIndex = 0;
		}

		public bool IsReadOnly {
			get {
				return !IsEnabled;
			}
			set {
				IsEnabled = !value;
			}
		}
	}

}
