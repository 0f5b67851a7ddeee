using LabelMobile.Tools;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Projekte
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjektePage : PrisaRo.Modules.ModuleTemplate.ModulePage
    {
    }
}
