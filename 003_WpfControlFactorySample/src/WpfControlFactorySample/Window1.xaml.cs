/*
 * Main window that shows one of three sample objects in boundControl, chosen by button. ShowObject
 * clears the existing property bindings, sets the object as the data source, then adds one binding
 * per public property found by reflection, so switching objects replaces the listed properties.
 * The objects live in fields, so the same instance is shown each time its button is pressed and
 * values set on Object3Class persist between showings. The first two are anonymous-type instances,
 * whose properties have getters only.
 */
using System.Reflection;
using System.Windows;
using Jalmevia;
using DisplayName = Jalmevia.Extensions.DisplayNameExtensions.JalmeviaDisplayNameAttribute;
using Jalmevia.WpfControls;
using Jalmevia.DataTypes;

namespace WpfControlFactorySample
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Anonymous type: reflection lists Name and Date, but neither has a setter.
        /// </summary>
        private object fObject1 = new { Name = "Some Person", Date = Date.Today };
        private object fObject2 = new { Time = Time.Now, Bool = true, Bool2 = false, NullableBool = (bool?)null };
        /// <summary>
        /// EmailString is not set in this initializer, so it starts at its default value.
        /// </summary>
        private object fObject3 = new Object3Class
        {
            EditableString = "Edit this string. Choose another object and then show this object again.",
            FirstEnum = MyEnum.ThisIsAnEnumValue,
            SecondEnum = MyEnum.OtherEnumValue,
            YesOrNo = YesNo.Yes
        };

        public Window1()
        {
            InitializeComponent();
        }

        public void ShowObject(object value)
        {
            // Bindings are cleared before the source changes, so bindings for the previous
            // object's properties are not kept alongside the new ones.
            boundControl.PropertyBindings.Clear();
            boundControl.DataSource = value;

            // value must not be null, since GetType on it would throw after DataSource has already
            // been assigned; GetProperties returns public properties only.
            foreach (PropertyInfo p in value.GetType().GetProperties())
                boundControl.PropertyBindings.Add(p);
        }

        static void p_SetValue(ValueControl control, object value)
        {
            control.Value = value;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            ShowObject(fObject1);
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            ShowObject(fObject2);
        }

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            ShowObject(fObject3);
        }

        /// <summary>
        /// Mutable sample type whose properties are all settable; two of them carry DisplayName
        /// label text.
        /// </summary>
        public sealed class Object3Class
        {
            private string fEditableString;
            private MyEnum fFirstEnum;
            private MyEnum fSecondEnum;
            private YesNo fYesOrNo;
            private EmailString fEmailString;

            [DisplayName("Editable string")]
            public string EditableString
            {
                get { return fEditableString; }
                set { fEditableString = value; }
            }

            public MyEnum FirstEnum
            {
                get { return fFirstEnum; }
                set { fFirstEnum = value; }
            }

            public MyEnum SecondEnum
            {
                get { return fSecondEnum; }
                set { fSecondEnum = value; }
            }

            public YesNo YesOrNo
            {
                get { return fYesOrNo; }
                set { fYesOrNo = value; }
            }

            [DisplayName("This is an E-Mail string. It automatically does a basic e-mail format validation.")]
            public EmailString EmailString
            {
                get { return fEmailString; }
                set { fEmailString = value; }
            }
        }
    }
}
