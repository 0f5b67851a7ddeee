/*
 * View model for picking an address from the inherited address list. Picking one loads that
 * address's full details, hands them to the IAdresseSelectable given at construction, and then
 * pops the page. Another command opens a page for creating a new address. Both constructors share
 * one initializer and differ only in whether a previous page title reaches the base class.
 */
using PrisaRo.Data;
using PrisaRo.Interfaces;
using PrisaRo.Modules.AddAddress;
using PrisaRo.Modules.AdresseDetails;
using PrisaRo.Modules.Adressen;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Modules.AdresseAuswahl
{
    class AdresseAuswahlViewModel : AdressenViewModel
    {

        public ICommand SelectAdresseCommand { get; set; }

        public ICommand OpenCreateAddressCommand
        {
            get
            {
                // A new Command is built on every read of this property.
                return new Command(async () =>
                {
                    // The creation page gets this page's title and the current
                    // CreateAddressDelegate.
                    await ModulePage.PushAsync(new AddAddressPage(PageTitle, CreateAddressDelegate));
                });
            }
        }

        public ICreateAddressDelegate CreateAddressDelegate { get; set; }

        IAdresseSelectable AdresseSelectable { get; set; }


        public AdresseAuswahlViewModel(IAdresseSelectable adresseSelectable, string previousPageTitle, ICreateAddressDelegate createAddressDelegate) : base(previousPageTitle)
        { 
            InitializeViewModel(adresseSelectable, createAddressDelegate);
        }

        public AdresseAuswahlViewModel(IAdresseSelectable adresseSelectable, ICreateAddressDelegate createAddressDelegate)
        {
            InitializeViewModel(adresseSelectable, createAddressDelegate);
        }


        void InitializeViewModel(IAdresseSelectable adresseSelectable, ICreateAddressDelegate createAddressDelegate)
        {
            SelectAdresseCommand = new Command(SelectAdresse);
            AdresseSelectable = adresseSelectable;
            CreateAddressDelegate = createAddressDelegate;
        }


        public override bool IsHomebuttonVisible()
        {
            return false;
        }


        public async void SelectAdresse(object parameter)
        {
            LoadingOverlay __overlay = new LoadingOverlay("", "") { Message = "Adresse wird ausgewählt" };
            await __overlay.Show();

            // The command parameter must be an Adresse, or this cast throws.
            Adresse __selectedAdresse = (Adresse)parameter;

            AdresseDetailsModel __adresseDetailsModel = new AdresseDetailsModel(PageTitle);
            AdresseDetailsModel.AdresseDetailsParameters __detailsParameters = new AdresseDetailsModel.AdresseDetailsParameters() { LabelId = __selectedAdresse.LabelId };
            // The list entry itself is not passed on. Details are reloaded by its LabelId, and
            // only an empty returned string counts as success.
            var __errorMessage = await __adresseDetailsModel.Update(__detailsParameters);

            // The overlay is removed before branching, so it never covers the error popup.
            await __overlay.FadeOutAndPop();
            if(__errorMessage != "")
            {
                Popup.Show(__errorMessage, "", false, "Ok");
                return;
            }

            AdresseSelectable.SelectAdresse(__adresseDetailsModel.Adresse);

            // This is reached only after a successful load and hand-over.
            await ModulePage.PopAsync(true, 1, false, false);
        }
    }
}
