/*
 * Xamarin.Forms page that wraps the given model in a MatListeViewModel, binds to it, and removes
 * an item from the Auswahl when its menu item is clicked.
 */
using PrisaRo.Modules.ModuleTemplate;
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Modules.Material;

namespace PrisaRo.Modules.Material
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MatListePage : ModulePage
    {
        public MatListeViewModel ViewModel { get; private set; }

        public MatListePage(MatListeModel matListeModel)
        {
            ViewModel = new MatListeViewModel(matListeModel);
            // Set before InitializeComponent so bindings created by the XAML resolve against the
            // view model as soon as it loads.
            this.BindingContext = ViewModel;
            InitializeComponent();
        }


        private void MenuItem_Clicked(object sender, EventArgs e)
        {
            // Throws InvalidCastException unless the sender is a MenuItem whose CommandParameter
            // is a MatlisteItem.
            var item = (MatListeModel.MatlisteItem)((MenuItem)sender).CommandParameter;
            ViewModel.RemoveFromAuswahl (item);

        }
    }
}
