/*
 * Editor for a YesNo value built from two radio buttons, exposing it both as a typed Value and
 * through the untyped IValueContainer.Value. The buttons are the only storage: reading checks
 * radioYes, writing checks the matching button.
 */
using System.Windows;
using System.Windows.Controls;
using Jalmevia.WpfControls;
using Jalmevia.DataTypes;

namespace WpfControlFactorySample
{
    /// <summary>
    /// Interaction logic for YesNoControl.xaml
    /// </summary>
    public partial class YesNoControl : UserControl, IValueControl, IValueContainer<YesNo>
    {
        public YesNoControl()
        {
            InitializeComponent();
        }

        public void Clear()
        {
            // Clear resets to No, the enum's zero value.
            Value = YesNo.No;
        }

        public bool IsReadOnly
        {
            get
            {
                // Read-only state is read from radioYes alone; the setter keeps both buttons in
                // step.
                return !radioYes.IsEnabled;
            }

            set
            {
                radioYes.IsEnabled = !value;
                radioNo.IsEnabled = !value;
            }
        }

        public YesNo Value
        {
            get
            {
                // IsChecked is nullable; null or false reads as No, so No is also reported when
                // neither button is checked.
                if (radioYes.IsChecked.GetValueOrDefault())
                    return YesNo.Yes;
                else
                    return YesNo.No;
            }

            set
            {
                if (value == YesNo.Yes)
                    radioYes.IsChecked = true;
                else
                    radioNo.IsChecked = true;
            }
        }

        object IValueContainer.Value
        {
            get
            {
                return Value;
            }

            set
            {
                // A null value throws on this unboxing cast.
                Value = (YesNo)value;
            }
        }
    }
}
