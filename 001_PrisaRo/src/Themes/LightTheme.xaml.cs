/*
 * A resource dictionary whose entries come from its XAML, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PrisaRo.Controls;

namespace PrisaRo.Themes
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LightTheme : ResourceDictionary
	{
		public LightTheme()
		{
			// Loads the XAML-defined entries; without this call the dictionary stays empty.
			InitializeComponent();
		}
	}
}
