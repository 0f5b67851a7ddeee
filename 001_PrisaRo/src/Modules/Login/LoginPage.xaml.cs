/*
 * Shows the login form, bound to a new LoginViewModel, and can show a message passed to the
 * constructor. When the page appears, a non-empty message is handed to the view model once, and
 * autofill effects are attached to the entry fields. The second combined field is hidden on
 * platforms other than Android.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Login
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage
    {
        private string MessageBoxText { get; set; }
        private LoginViewModel LoginViewModel { get; set; }


        public LoginPage(string messageBoxText = "")
        {
            InitializeComponent();
            NativeBackAllowed = false;
            MessageBoxText = messageBoxText;

            LoginViewModel = new LoginViewModel();
            BindingContext = LoginViewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A non-empty message is passed to the view model and then cleared, so later
            // appearances of this page do not show it again.
            if (MessageBoxText != "")
            {
                LoginViewModel.MessageBoxText = MessageBoxText;
                LoginViewModel.ShowMessageBox = true;
                MessageBoxText = "";
            }

            if (Xamarin.Forms.Device.RuntimePlatform != Device.Android)
                KombiniertKdnrIdentnrFeld2.IsVisible = false;
            else
            {
                var eff = new AutofillEffect();
                eff.Type = AutofillContentType.UsernameAsNumber;

                KombiniertKdnrIdentnrFeld2.Effects.Add(eff);
            }

            {
                // The number fields get the numeric-username autofill type; only PasswortFeld gets
                // the password type.
                var eff = new AutofillEffect();
                eff.Type = AutofillContentType.UsernameAsNumber;

                IdentnummerFeld.entry.Effects.Add(eff);
            }

            {
                var eff = new AutofillEffect();
                eff.Type = AutofillContentType.UsernameAsNumber;

                KdnummerFeld.entry.Effects.Add(eff);
            }

            {
                var eff = new AutofillEffect();
                eff.Type = AutofillContentType.UsernameAsNumber;

                KombiniertKdnrIdentnrFeld.Effects.Add(eff);
            }

            {
                var eff = new AutofillEffect();
                eff.Type = AutofillContentType.Password;

                PasswortFeld.entry.Effects.Add(eff);
            }
        }
    }
}
