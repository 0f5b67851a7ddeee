/*
 * Asks for one text value in a popup and passes it to a callback supplied by the caller. The XAML
 * binds to the popup itself, and confirming closes the popup and then calls the callback with the
 * typed text.
 */
using System;
using System.Windows.Input;
using PrisaRo.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AuftragsnummerPopup : BasePopup
    {
        public static readonly BindableProperty EntryTextProperty =
            BindableProperty.Create(nameof(EntryText),
            typeof(string),
            typeof(PopupPage),
            defaultBindingMode: BindingMode.TwoWay);

        public AuftragsnummerPopup(Action<string> confirmAction)
        {
            InitializeComponent();
            EntryText = "";
            ConfirmAction = confirmAction;
            // XAML bindings resolve against this popup, which is how the view reaches EntryText
            // and ConfirmCommand.
            BindingContext = this;
        }

        public static void Show(Action<string> confirmAction) =>
            PrisaRo.Overlays.Popup.Show(new AuftragsnummerPopup(confirmAction));

        public string EntryText
        {
            get { return (string)GetValue(EntryTextProperty); }
            set { SetValue(EntryTextProperty, value); }
        }

        private Action<string> ConfirmAction
        {
            get; set;
        }

        public ICommand ConfirmCommand => new Command(async () =>
        {
            // The popup is popped before the callback runs.
            await this.Pop();
            ConfirmAction?.Invoke(EntryText);
        });

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Focusing the entry once shown lets typing start immediately.
            entry.Focus();
        }
    }
}
