/*
 * A bordered date field whose text is driven by its Date property and a picker defined in the
 * markup. Each new Date with a year after 1900 is written as day.month.year into VisibleDate;
 * earlier years are treated as no date and only remove focus from the picker. Tapping opens the
 * picker, moving an unset date to today first, and the border turns grey whenever the control is
 * disabled.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BorderedDatePicker : ContentView
    {
        public BorderedDatePicker()
        {
            InitializeComponent();

            // Orange is set here, so the property's empty default colour is replaced as soon as
            // the control is built.
            this.BorderColor = Color.FromHex("#ffa500");            
        }

        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(
            propertyName: "BorderColor",
            returnType: typeof(Color),
            defaultValue: new Color(),
            declaringType: typeof(BorderedDatePicker),
            defaultBindingMode: BindingMode.OneWay);            

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set {
                SetValue(BorderColorProperty, value);
            }
        }        

        /// <summary>
        /// Two-way, so a date chosen in the picker flows back to the bound source and through
        /// HandleDateChanged.
        /// </summary>
        public static readonly BindableProperty DateProperty = BindableProperty.Create(
            propertyName: nameof(Date),
            returnType: typeof(DateTime),
            defaultValue: null,
            declaringType: typeof(BorderedDatePicker),
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: HandleDateChanged);

        private static readonly BindableProperty VisibleDateProperty = BindableProperty.Create(
            propertyName: nameof(VisibleDate),
            returnType: typeof(string),
            declaringType: typeof(BorderedDatePicker),
            defaultBindingMode: BindingMode.OneWay,
            defaultValue: null);

        public DateTime Date
        {
            get { return (DateTime)GetValue(DateProperty); }
            set
            {
                SetValue(DateProperty, value);
            }
        }       

        public string VisibleDate
        {
            get { return (string)GetValue(VisibleDateProperty); }
            // Only this control or a subclass can change the shown text.
            protected set
            {
                SetValue(VisibleDateProperty, value);
            }
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Reacting to IsEnabled overwrites any border colour set earlier, whether by the
            // constructor or by a binding.
            if (propertyName == IsEnabledProperty.PropertyName)
            {
                if (IsEnabled)
                    this.BorderColor = Color.FromHex("#ffa500");
                else
                    this.BorderColor = Color.FromHex("#cccccc");
            }
        }

        void OnTapped(object sender, EventArgs e)
        {
            // A year of 1900 or earlier counts as no date, so the picker opens on today instead.
            if (picker.Date.Year <= 1900)
            {
                picker.Date = DateTime.Today;
            }                       

            // Unfocusing first makes the following Focus take effect even when the picker already
            // has focus.
            picker.Unfocus();
            picker.Focus();
        }

        static void HandleDateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var dateReceiver = (BorderedDatePicker)bindable;
            var date = (DateTime)newValue;

            if (date.Year > 1900)
            {
                // Each part is zero-padded, so day 5 and month 3 give "05.03." followed by a
                // four-digit year.
                dateReceiver.VisibleDate = date.Day.ToString().PadLeft(2, '0') + "." +
                              date.Month.ToString().PadLeft(2, '0') + "." +
                              date.Year.ToString().PadLeft(4, '0');
            }
            else
            {
                // VisibleDate keeps its previous text in this case.
                dateReceiver.picker.Unfocus();
            }
                        
        }
    }
}
