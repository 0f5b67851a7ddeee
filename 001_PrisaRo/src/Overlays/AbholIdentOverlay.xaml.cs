/*
 * Shows a modal popup that asks whether to start a new order and for an order note, then passes
 * both to a caller-supplied callback on confirm. The overlay binds to itself, so its XAML reads
 * and writes the two bindable properties.
 */
using PrisaRo.Controls;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AbholIdentOverlay : BasePopup
    {
        /// <summary>
        /// Defaults to true, so confirming without touching the control reports a new order.
        /// </summary>
        public static readonly BindableProperty NeueBestellungProperty =
            BindableProperty.Create(nameof(NeueBestellung), typeof(bool), typeof(bool), true, BindingMode.TwoWay);
        /// <summary>
        /// Starts as null, so an untouched note reaches the callback as null, not an empty string.
        /// </summary>
        public static readonly BindableProperty BestellanmerkungProperty =
            BindableProperty.Create(nameof(Bestellanmerkung), typeof(string), typeof(string), null, BindingMode.TwoWay);

        public static async Task Show(Action<(bool, string)> confirmAction)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(new AbholIdentOverlay(confirmAction), false);
        }

        public bool NeueBestellung
        {
            get => (bool)GetValue(NeueBestellungProperty);
            set => SetValue(NeueBestellungProperty, value);
        }

        public string Bestellanmerkung
        {
            get => (string)GetValue(BestellanmerkungProperty);
            set => SetValue(BestellanmerkungProperty, value);
        }

        public Action<(bool, string)> ConfirmAction { get; set; }
        /// <summary>
        /// The values are read when the command runs, so the callback gets the latest two-way bound
        /// values.
        /// </summary>
        public ICommand ConfirmCommand => new Command(async () => await PopAndInvokeAction(ConfirmAction, (NeueBestellung, Bestellanmerkung)));
        public ICommand CancelCommand => new Command(async () => await Pop());

        public AbholIdentOverlay(Action<(bool, string)> confirmAction)
        {
            InitializeComponent();

            // A no-op command, so a tap on the background triggers nothing.
            BackgroundClickCommand = new Command(() => { });

            ConfirmAction = confirmAction;

            BindingContext = this;
        }
    }
}
