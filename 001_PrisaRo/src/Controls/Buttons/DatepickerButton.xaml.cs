/*
 * Bar button with a calendar icon whose label follows three bindable properties, all handled in
 * OnPropertyChanged. A date renders as prefix, weekday and short date, an empty label clears the
 * date, and an interval replaces the label with its own text.
 */
using PrisaRo.Models;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DatepickerButton : TextImageButton
    {
        /// <summary>
        /// TwoWay binding, so clearing the label writes null back to the bound source.
        /// </summary>
        public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime?), typeof(DatepickerButton), null, BindingMode.TwoWay);
        public static readonly BindableProperty TextPrefixProperty = BindableProperty.Create(nameof(TextPrefix), typeof(string), typeof(DatepickerButton), "", BindingMode.OneWay);
        public static readonly BindableProperty TermineingrenzungProperty = BindableProperty.Create(nameof(Termineingrenzung), typeof(CalendarInterval), typeof(DatepickerButton), null, BindingMode.OneWay);

        public DateTime? Date
        {
            get { return (DateTime?)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }

        public string TextPrefix
        {
            get { return (string)GetValue(TextPrefixProperty); }
            set { SetValue(TextPrefixProperty, value); }
        }

        public CalendarInterval Termineingrenzung
        {
            get { return (CalendarInterval)GetValue(TermineingrenzungProperty); }
            set { SetValue(TermineingrenzungProperty, value); }
        }

        public DatepickerButton()
        {
            InitializeComponent();
            ImageSource = "kalender_purple.png";
        }

        /// <summary>
        /// Later property changes win: setting Termineingrenzung overwrites any label built from
        /// Date, and setting Date overwrites an interval label.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == DateProperty.PropertyName)
            {
                if (Date != null)
                {
                    var date = (DateTime)Date;
                    // The label joins the prefix, the value from
                    // Tools.DateTimeToGermanWeekAbbreviation, a comma and the date as two-digit
                    // day, month and year.
                    Text = TextPrefix + Tools.DateTimeToGermanWeekAbbreviation(date) + ", " + date.ToString("dd.MM.yy");
                }
                else
                {
                    Text = TextPrefix;
                }
            }
            // An empty label means no date is set. For example, a null Termineingrenzung sets Text
            // to "", which sets Date to null. If Date was set before, that change then puts the
            // label back to TextPrefix.
            if (propertyName == TextProperty.PropertyName && Text == "")
            {
                Date = null;
            }
            if (propertyName == TermineingrenzungProperty.PropertyName)
            {
                if (Termineingrenzung != null)
                {
                    Text = Termineingrenzung.ToString();
                }
                else
                {
                    Text = "";
                }
            }
        }
    }
}
