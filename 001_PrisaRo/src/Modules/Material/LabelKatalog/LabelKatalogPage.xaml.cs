/*
 * Page that creates its view model from the constructor arguments, binds to it, and, once pushed,
 * searches for the article when an article number was given.
 */
using System;
using PrisaRo.Controls;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Material.LabelKatalog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LabelKatalogPage : ModulePage
    {

        LabelKatalogViewModel ViewModel;

        public LabelKatalogPage(string previousPageTitle, string artikelNummer = "", ILabelKatalogDelegate labelKatalogDelegate = null)
        {
            ViewModel = new LabelKatalogViewModel(previousPageTitle, artikelNummer, labelKatalogDelegate);

            // The binding context is set before the XAML is loaded, so its bindings resolve
            // against the view model.
            BindingContext = ViewModel;
            InitializeComponent();
        }

        public async override void OnPush()
        {
            base.OnPush();

            // With the default empty article number, no search runs.
            if (!String.IsNullOrEmpty(ViewModel.ArtikelNummer))
            {
                await this.ViewModel.SucheArtikel();
            }
        }
    }
}
