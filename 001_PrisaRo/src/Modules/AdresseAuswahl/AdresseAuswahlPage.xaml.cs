/*
 * Shows an address choice: each constructor builds an AdresseAuswahlViewModel from the caller's
 * arguments, binds it to the page, then loads the XAML. On OnAppearingAfterPushOrPop the view
 * model refreshes through Update.
 */
using PrisaRo.Data;
using PrisaRo.Interfaces;
using PrisaRo.Modules.AddAddress;
using PrisaRo.Modules.ModuleTemplate;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.AdresseAuswahl
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AdresseAuswahlPage : ModulePage
    {
        private AdresseAuswahlViewModel AddressAuswahlViewModel { get; set; }

        public AdresseAuswahlPage(IAdresseSelectable adresseSelectable, string previousPageTitle, ICreateAddressDelegate createAddressDelegate = null)
        {
            AddressAuswahlViewModel = new AdresseAuswahlViewModel(adresseSelectable, previousPageTitle, createAddressDelegate);
            // Set before InitializeComponent so XAML bindings resolve against the view model as
            // elements are created.
            BindingContext = AddressAuswahlViewModel;

            InitializeComponent();
        }

        /// <summary>
        /// Like the first constructor, but passes no previous page title.
        /// </summary>
        public AdresseAuswahlPage(IAdresseSelectable adresseSelectable, ICreateAddressDelegate createAddressDelegate = null)
        {
            AddressAuswahlViewModel = new AdresseAuswahlViewModel(adresseSelectable, createAddressDelegate);
            BindingContext = AddressAuswahlViewModel;

            InitializeComponent();
        }

        /// <summary>
        /// This is async void, so the caller does not wait for Update to finish.
        /// </summary>
        public async override void OnAppearingAfterPushOrPop()
        {
            await AddressAuswahlViewModel.Update();
        }
    }
}
