/*
 * Creates the page's view model from an optional message and binds it, then on each appearance
 * shows a back button when the main page's navigation stack holds more than one page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Controls;

namespace PrisaRo.Modules.Einstellungen.Problembehandlung
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ProblembehandlungPage : ModulePage
    {
        private ProblembehandlungViewModel ProblembehandlungViewModel { get; set; }

        public ProblembehandlungPage(string message = "")
        {
            InitializeComponent();

            ProblembehandlungViewModel = new ProblembehandlungViewModel(message);
            BindingContext = ProblembehandlungViewModel;
            Title = "Problembehandlung";
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // With only one page on the stack there is nothing to go back to, so the flag keeps
            // whatever value the view model already holds.
            if (Application.Current.MainPage.Navigation.NavigationStack.Count > 1)
            {
                ProblembehandlungViewModel.IsZurueckButtonVisible = true;
            }
        }

    }
}
