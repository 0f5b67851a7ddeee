/*
 * Builds this partial page's visual tree at runtime by parsing its XAML markup onto the existing
 * instance.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
 
namespace PrisaRo.Modules.Aufgaben.Legacy
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LegacyAufgabeDetailsPage : ModulePage
    {
        private void __InitComponentRuntime()
        {
            // The type argument picks the XAML resource to load.
            Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(LegacyAufgabeDetailsPage));
        }
    }
}
