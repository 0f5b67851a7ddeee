/*
 * Gives the page a parameterless constructor that only builds its XAML layout.
 */
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Module;
using LabelMobile.Core;
using PrisaRo.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.AnlageDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnlageDetailsPage : ModulePage
	{
		/// <summary>
		/// Unlike the model-taking constructor, this sets no view model or binding context.
		/// </summary>
		public AnlageDetailsPage ()
		{
			InitializeComponent ();
		}
	}
}
