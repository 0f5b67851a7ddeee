/*
 * Gives the material list page a parameterless constructor that only builds its compiled XAML
 * layout.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static PrisaRo.Modules.Material.MatListeModel;

namespace PrisaRo.Modules.Material
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MatListePage : ModulePage
	{
		public MatListePage()
		{
			// Named XAML elements stay null until this call creates them.
			InitializeComponent();
		}

		
	}
}
