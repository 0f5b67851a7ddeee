using PrisaRo.BusinessLogic;
using PrisaRo.Converters;
using PrisaRo.Helpers;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Leistung.Zusammenfassung
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZusammenfassungPage : ModulePage
    {
    }
}
