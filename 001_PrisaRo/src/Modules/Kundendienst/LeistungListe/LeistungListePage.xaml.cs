using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Kundendienst.LeistungListe
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeistungListePage : ModulePage
    {
    }
}
