/*
 * Shows an address list bound to an AdressenViewModel. On returning to the page it reloads
 * favourites if that mode is on, and when online it awaits the view model's update and shows any
 * returned error text in a popup.
 */
using System;
using Xamarin.Essentials;
using PrisaRo.Controls;
using PrisaRo.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Data.RestClient;
using PrisaRo.Overlays;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.AdresseDetails;

namespace PrisaRo.Modules.Adressen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AdressenPage : ModulePage
    {
        private AdressenViewModel ViewModel { get; set; }

        public AdressenPage(string previousPageTitle)
        {
            // The view model is created and bound before InitializeComponent, so XAML bindings
            // resolve against it from the start.
            ViewModel = new AdressenViewModel(previousPageTitle);            
            BindingContext = ViewModel;
            InitializeComponent();
        }

        public override void OnAppearingAfterPop()
        {
            if(ViewModel.Favoriten)
            {
                ViewModel.ShowAdressenFavoriten();
            }
        }
        public override async void OnAppearingAfterPushOrPop()
        {
            if(DependencyService.Get<ConnectionStatus>().IsConnected())
            {
                string syncAdressenFehler = await ViewModel.Update();
                // A null or empty result counts as no error; any other text is shown unchanged.
                if(!string.IsNullOrEmpty(syncAdressenFehler))
                {
                    Popup.Show(syncAdressenFehler);
                }
            }
        }
    }
}
