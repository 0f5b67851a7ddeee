/*
 * Displays a calendar interval as the text of an image tile that carries a fixed calendar image.
 * Text is derived from the CalendarInterval and IsTimeVisible properties and is rebuilt through
 * the OnPropertyChanged override whenever either of them changes.
 */
using PrisaRo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalendarIntervalButton : ImageTile
    {
        public static readonly BindableProperty CalendarIntervalProperty = BindableProperty.Create(
            nameof(CalendarInterval), typeof(CalendarInterval), typeof(CalendarIntervalButton));

        public CalendarInterval CalendarInterval
        {
            get => (CalendarInterval)GetValue(CalendarIntervalProperty);
            set => SetValue(CalendarIntervalProperty, value);
        }

        /// <summary>
        /// Defaults to true, so the time is shown until a binding or caller sets it false.
        /// </summary>
        public static readonly BindableProperty IsTimeVisibleProperty = BindableProperty.Create(
            nameof(IsTimeVisible), typeof(bool), typeof(CalendarIntervalButton), true, BindingMode.TwoWay);

        public bool IsTimeVisible
        {
            get => (bool)GetValue(IsTimeVisibleProperty);
            set => SetValue(IsTimeVisibleProperty, value);
        }

        public static readonly BindableProperty TextProperty = BindableProperty.Create(
            nameof(Text), typeof(string), typeof(CalendarIntervalButton), null, BindingMode.TwoWay);

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public CalendarIntervalButton()
        {
            InitializeComponent();
            Source = "kalender_purple.png";
            // CalendarInterval is still null here, so this starts Text as an empty string.
            SetText();
        }

        void SetText()
        {
            if(CalendarInterval == null)
            {
                Text = "";
                return;
            }
            // A set interval with visible time uses its full ToString; otherwise its
            // TextWithoutTime is used.
            if (IsTimeVisible)
            {
                Text = CalendarInterval.ToString();
                return;
            }
            Text = CalendarInterval.TextWithoutTime;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Setting Text inside SetText raises this method again with Text's name, which matches
            // neither check, so no loop follows.
            if (propertyName == CalendarIntervalProperty.PropertyName 
                || propertyName == IsTimeVisibleProperty.PropertyName)
            {
                SetText();
            }
        }
    }
}
