/*
 * Shows a modal time-selection popup and returns the chosen time through a callback. Show builds
 * the popup and pushes it onto the main page's modal stack. The constructor wires the confirm and
 * cancel commands and seeds Time. Time is a bindable property the popup binds to itself. Confirm
 * hands ConfirmAction and the current Time to PopAndInvokeAction, while Cancel only pops.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimePicker : BasePopup
    {
        #region Properties

        /// <summary>
        /// Default binding mode is TwoWay, so a binding on Time also writes edits from its target
        /// back here, where Confirm reads them.
        /// </summary>
        public static readonly BindableProperty TimeProperty = BindableProperty.Create("Time", typeof(TimeSpan), typeof(TimePicker), default(TimeSpan), BindingMode.TwoWay);

        public TimeSpan Time
        {
            get => (TimeSpan)GetValue(TimeProperty);
            set => SetValue(TimeProperty, value);
        }

        public ICommand ConfirmCommand { get; set; }
        public Action<TimeSpan> ConfirmAction { get; set; }
        public ICommand CancelCommand { get; set; }

        #endregion

        #region Methods

        public static void Show(TimeSpan? time, Action<TimeSpan> confirmAction)
        {
            // Pushed with animation off; the returned task is not awaited, so Show returns before
            // the push finishes.
            Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(new TimePicker(time, confirmAction), false);
        }

        public TimePicker(TimeSpan? time, Action<TimeSpan> confirmAction)
        {
            InitializeComponent();

            ConfirmCommand = new Command(Confirm);
            ConfirmAction = confirmAction;
            CancelCommand = new Command(Cancel);

            if (time.HasValue)
            {
                Time = time.Value;
            }
            else
            {
                // A null time starts the picker at 00:00:00.
                Time = new TimeSpan(0, 0, 0);
            }
            
            // The popup is its own binding context, so bindings resolve Time and both commands on
            // this instance.
            BindingContext = this;
        }
        
        private async void Confirm()
        {
            await PopAndInvokeAction(ConfirmAction, Time);
        }

        private async void Cancel()
        {
            // Cancel pops without calling ConfirmAction, so the caller gets no value.
            await Pop();
        }

        #endregion
    }
}
