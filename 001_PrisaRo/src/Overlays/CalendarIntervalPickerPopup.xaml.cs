using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Controls;
using System.Globalization;
using PrisaRo.Models;
using System.Runtime.CompilerServices;

namespace PrisaRo.Overlays
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CalendarIntervalPickerPopup : BasePopup
	{
        public CalendarIntervalPickerPopup(Models.CalendarInterval calendarInterval, bool isKalenderIntervallWaehlbar, Action<Models.CalendarInterval> confirmAction, bool isTimeEditable = true)
        {
            InitializeComponent();

            _CalendarInterval = calendarInterval;
            IsKalenderIntervallWaehlbar = isKalenderIntervallWaehlbar;
            ConfirmAction = confirmAction;
            IsTimeEditable = isTimeEditable;

            if (CalendarInterval != null)
            {
                if (CalendarInterval.IsDatumtermin)
                    IsDatumToggled = true;
                else if (CalendarInterval.IsMonatstermin)
                    IsMonatToggled = true;
                else if (CalendarInterval.IsWochentermin)
                    IsWocheToggled = true;

            }
            else
            {
                IsDatumToggled = true;
            }

            BindingContext = this;
        }


        public static readonly BindableProperty IsUebernehmenButtonEnabledProperty = BindableProperty.Create("IsUebernehmenButtonEnabled", typeof(bool), typeof(CalendarIntervalPickerPopup), default(bool), BindingMode.OneWay);
        public static readonly BindableProperty IsTimeEditableProperty = BindableProperty.Create("IsTimeEditable", typeof(bool), typeof(CalendarIntervalPickerPopup), default(bool), BindingMode.OneWay);
        
        public bool IsUebernehmenButtonEnabled
        {
            get { return (bool)GetValue(IsUebernehmenButtonEnabledProperty); }
            set { SetValue(IsUebernehmenButtonEnabledProperty, value); }
        }






        public bool IsTimeEditable
        {
            get { return (bool)GetValue(IsTimeEditableProperty); }
            set { SetValue(IsTimeEditableProperty, value); }
        }

        private bool _IsDatumToggled = false;
        public bool IsDatumToggled
        {
            get
            {
                return _IsDatumToggled;
            }
            set
            {
                if (_IsDatumToggled != value)
                {
                    _IsDatumToggled = value;
                    UpdateUebernehmenButton();
                }
            }
        }

        private bool _IsMonatToggled = false;
        public bool IsMonatToggled
        {
            get
            {
                return _IsMonatToggled;
            }
            set
            {
                if (_IsMonatToggled != value)
                {
                    _IsMonatToggled = value;
                    UpdateUebernehmenButton();
                }
            }
        }

        private bool _IsWocheToggled = false;
        public bool IsWocheToggled
        {
            get
            {
                return _IsWocheToggled;
            }
            set
            {
                if (_IsWocheToggled != value)
                {
                    _IsWocheToggled = value;
                    UpdateUebernehmenButton();
                }
            }
        }


        private Models.CalendarInterval _CalendarInterval;
        public Models.CalendarInterval CalendarInterval
        {
            get
            {
                return _CalendarInterval;
            }
            set
            {
                if (_CalendarInterval != value)
                {
                    _CalendarInterval = value;
                    UpdateUebernehmenButton();

                }
            }
        }

        public bool IsKalenderIntervallWaehlbar { get; private set; }
        
        /// <summary>
        /// Diese Action wird aufgerufen, sobald der Benutzer die Eingabe bestätigt. Der Parameter ist das zuvor ausgewählt Datum
        /// </summary>
        Action<Models.CalendarInterval> ConfirmAction { get; set; }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(IsUebernehmenButtonEnabled))
            {
#if DEBUG
                System.Diagnostics.Debug.WriteLine($"Property {propertyName} changed; IsDatumToggled = {IsDatumToggled}; TimeStamp = {CalendarInterval.DatetimeInterval.Value.Ende.ToString(CultureInfo.CurrentCulture)}; New Value = {IsUebernehmenButtonEnabled}");
#endif
            }
        }

        private void UpdateUebernehmenButton()
        {
            if(CalendarInterval == null)
            {
                IsUebernehmenButtonEnabled = false;
                return;
            }

            if ((IsDatumToggled ? 1 : 0) + (IsMonatToggled ? 1 : 0) + (IsWocheToggled ? 1 : 0) != 1)
                return;

            if(IsDatumToggled)
            {
                if (CalendarInterval.IsDatumtermin)
                {
                    var datumMitUhrzeit = CalendarInterval.DatetimeInterval.Value;
                    IsUebernehmenButtonEnabled = datumMitUhrzeit.Ende >= datumMitUhrzeit.Start;
                }
                else
                {
                    IsUebernehmenButtonEnabled = false;
                }
            }
            else if (IsMonatToggled)
            {
                IsUebernehmenButtonEnabled = CalendarInterval.IsMonatstermin;
            }
            else if (IsWocheToggled)
            {
                IsUebernehmenButtonEnabled = CalendarInterval.IsWochentermin;
            }
            else
            {
                IsUebernehmenButtonEnabled = false;
            }
        }

        public static void Show(Models.CalendarInterval calendarInterval, bool isKalenderIntervallWaehlbar, Action<Models.CalendarInterval> confirmAction, bool isTimeEditable = true)
		{
            Application.Current.MainPage.Navigation.PushModalAsync(new CalendarIntervalPickerPopup(calendarInterval, isKalenderIntervallWaehlbar, confirmAction, isTimeEditable), false);
		}

        public ICommand ConfirmCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await PopAndInvokeAction(ConfirmAction, CalendarInterval);
                });
            }
        }
    }
}
