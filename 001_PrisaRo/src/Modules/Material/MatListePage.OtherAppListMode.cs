/*
 * Builds a material list page that gives its ModulePage base the title "Materialliste" with list
 * mode switched on.
 */
using LabelMobile.Blazor.Services;
using PrisaRo.Modules.ModuleTemplate;
using System.Text.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Controls;
using LabelMobile.Blazor.Models;
using System.Runtime.CompilerServices;
using Model = LabelMobile.Blazor.Models.Model;

namespace PrisaRo.Modules.Material
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MatListePage : ModulePage
	{
		#region Constructior

		public MatListePage() : base(title: "Materialliste", istListMode: true)
		{
			// Creates the controls declared in the page's XAML, which are compiled ahead of time
			// because of the XamlCompilation attribute.
			InitializeComponent();
		}

		#endregion
	}
}
