/*
 * Page that wraps the given model in a view model and binds its compiled XAML to it.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Aufgaben.Legacy
{
	[XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class LegacyAufgabenPage : ModulePage
	{
		public LegacyAufgabenPage(LegacyAufgabenModel aufgabenModel)
		{
			// Set before InitializeComponent, so bindings declared in the XAML already see the
			// view model when created.
			this.BindingContext = new LegacyAufgabenViewModel(aufgabenModel);
			this.InitializeComponent();
		}
	}
}
