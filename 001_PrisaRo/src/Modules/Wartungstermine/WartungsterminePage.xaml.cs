/*
 * Wraps the passed model in a WartungstermineViewModel and sets it as the page's binding context
 * before the compiled XAML loads.
 */
using PrisaRo.Controls;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Wartungstermine
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class WartungsterminePage : ModulePage
	{
		public WartungsterminePage (WartungstermineModel wartungstermineModel)
		{
			WartungstermineViewModel viewModel = new WartungstermineViewModel(wartungstermineModel);
			BindingContext = viewModel;


			// The binding context is already set here, so XAML bindings attach to the view model
			// as soon as they are created.
			InitializeComponent ();
		}
	}
}
