using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.ProjektDetails;
using PrisaRo.Overlays;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Projekte
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjektePage : ModulePage
    {
    }
}
