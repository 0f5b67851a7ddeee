/*
 * Shows a module page whose XAML bindings read from a view model built around the supplied
 * ProjektAdressenModel.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.ProjektAdressen
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ProjektAdressenPage : ModulePage
	{
        public ProjektAdressenPage(ProjektAdressenModel projektAdressenModel)
		{
			ProjektAdressenViewModel viewModel = new ProjektAdressenViewModel(projektAdressenModel);
			// The view model is assigned before InitializeComponent, so the XAML elements pick it
			// up as their binding context as they are created.
			BindingContext = viewModel;

			InitializeComponent();
		}

		void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
		}

        void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
        }
    }
}
