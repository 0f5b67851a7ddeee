using PrisaRo.Controls;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Kundendienst.LeistungDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeistungDetailsPage : ModulePage
    {
    }
}
