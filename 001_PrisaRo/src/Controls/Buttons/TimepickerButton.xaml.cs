/*
 * Displays a nullable time of day as text beside a clock image and keeps that text in step with
 * the bindable Time property. Whenever Time changes, the text is rebuilt: null clears it, and any
 * other value becomes zero-padded hours and minutes.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimepickerButton : TextImageButton
    {
        public TimepickerButton()
        {
            InitializeComponent();

            ImageSource = "clock.png";
        }

        /// <summary>
        /// The binding defaults to two-way, so a value set on this control is written back to its
        /// bound source; the initial value is null.
        /// </summary>
        public static readonly BindableProperty TimeProperty = BindableProperty.Create("Time", typeof(TimeSpan?), typeof(TimepickerButton), default, BindingMode.TwoWay);

        public TimeSpan? Time
        {
            get
            {
                return (TimeSpan?)GetValue(TimeProperty);
            }
            set
            {
                SetValue(TimeProperty, value);
            }
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == TimeProperty.PropertyName)
            {
                if (Time != null)
                {
                    Text = TimeSpanToString(Time.Value);
                }
                else
                {
                    Text = "";
                }
            }
        }

        /// <summary>
        /// Only the Hours and Minutes components are used, so days and seconds are dropped:
        /// 1.02:05:30 gives "02:05".
        /// </summary>
        private string TimeSpanToString(TimeSpan timeSpan)
        {
            string output = "";

            if (timeSpan.Hours < 10)
            {
                output += "0";
            }
            output += timeSpan.Hours.ToString() + ":";

            if (timeSpan.Minutes < 10)
            {
                output += "0";
            }
            output += timeSpan.Minutes.ToString();

            return output;
        }
    }
}
