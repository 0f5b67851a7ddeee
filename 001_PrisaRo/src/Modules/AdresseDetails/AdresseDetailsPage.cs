/*
 * Shows the details page for one address label. The static Show checks the id, works out the title
 * of the page being left, and loads an AdresseDetailsModel behind a loading overlay. It pushes the
 * page only when loading returns no error message. The constructor wraps the model, and an
 * optional AdressenViewModel, in an AdresseDetailsViewModel used as the binding context.
 */
using System;
using System.Threading.Tasks;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Overlays;
using PrisaRo.Modules.Adressen;

namespace PrisaRo.Modules.AdresseDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AdresseDetailsPage : ModulePage, IThemeChangedDelegate
    {
        public AdresseDetailsPage(AdresseDetailsModel adresseDetailsModel, AdressenViewModel addressViewModel = null)
        {
            // The binding context is set before InitializeComponent, so the XAML bindings created
            // there already have the view model.
            BindingContext = new AdresseDetailsViewModel(adresseDetailsModel, addressViewModel);
            InitializeComponent();
        }
        #region - IThemeChangedDelegate -
        public void OnThemeChanged()
        {
            Console.WriteLine("ThemeDidChange in: AdresseDetailsPage");
        }
        #endregion
        #region - Actions -
        public static async Task Show(int adresseLabelId, string previousPageTitle = null)
        {
            // Zero or negative ids get an error popup and nothing is loaded.
            if (adresseLabelId <= 0)
            {
                Popup.Show("Beim Öffnen der Adresse ist ein Fehler aufgetreten.");
                return;
            }
            // With no title given, the current view model's PageTitle is used, or an empty string
            // when there is none.
            if(previousPageTitle == null)
            {
                ModulePageViewModel currentViewModel = ModulePageViewModel.GetCurrentViewModel();
                if(currentViewModel != null)
                {
                    previousPageTitle = currentViewModel.PageTitle;
                }
                else
                {
                    previousPageTitle = string.Empty;
                }
            }
            AdresseDetailsModel adresseDetailsModel = new AdresseDetailsModel(previousPageTitle);
            AdresseDetailsModel.AdresseDetailsParameters adresseDetailsParameters = new AdresseDetailsModel.AdresseDetailsParameters()
            {
                LabelId = adresseLabelId
            };
            LoadingOverlay loadingOverlay = new LoadingOverlay("", "Adresse wird geladen");
            await loadingOverlay.Show();
            string errorMessage = await adresseDetailsModel.Update(adresseDetailsParameters);
            // The overlay is removed before the result is checked, so it goes away on both success
            // and error.
            await loadingOverlay.FadeOutAndPop();
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Popup.Show(errorMessage);
                return;
            }
            await ModulePage.PushAsync(new AdresseDetailsPage(adresseDetailsModel), true);
        }
        #endregion
    }
}
