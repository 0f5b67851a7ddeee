/*
 * Shows a page whose XAML bindings read from a KarteikartenViewModel built around the given
 * KarteikartenModel.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Karteikarten
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class KarteikartenPage : ModulePage
	{
		public KarteikartenPage(KarteikartenModel karteikartenModel)
		{
			KarteikartenViewModel vm = new KarteikartenViewModel(karteikartenModel);
			// The context is set before the XAML loads, so bindings have their source once
			// created.
			BindingContext = vm;
			InitializeComponent();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
		}
	}
}
