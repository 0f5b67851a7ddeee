using PrisaRo.Modules.Kundendienst.Details;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Kundendienst.Bearbeitung
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KDBearbeitungPage : ModulePage
    {
    }
}
