/*
 * Shows a page for picking one address from a given list, with XAML layout and a view model that
 * receives every constructor argument and drives the page through data binding.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.AdresseAuswahl
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressSelectionPickerPage : ModulePage
    {
        public AddressSelectionPickerPage(string previousPageTitle, List<Adresse> addresses, Action<Adresse> confirmAction, string pageTitle = "Adresswahl")
        {
            InitializeComponent();

            #region ViewModel

            // The page keeps none of the arguments itself, so the title, the address list and the
            // confirm callback are reached only through this view model.
            BindingContext = new AddressSelectionPickerViewModel(previousPageTitle, addresses, confirmAction, pageTitle);

            #endregion
        }
    }
}
